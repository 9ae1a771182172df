/*
 * Exports the client unit of work to MEF; its behavior comes from ClientDataUnitOfWorkBase.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace Torritix.D3.Repository.SQLite
{
	[Export(typeof(IClientDataUnitOfWork))]
	public class ClientDataUnitOfWork : ClientDataUnitOfWorkBase, IClientDataUnitOfWork
	{
		public ClientDataUnitOfWork()
		{
			DatabaseContext = new ClientDatabaseContext();
			DataExceptions = new List<Exception>();
		}
	}
}
