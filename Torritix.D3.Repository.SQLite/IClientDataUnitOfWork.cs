using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Torritix.D3.Repository.SQLite
{
	/// <summary>
	/// Saves the changes staged on one database context inside a transaction.
	/// </summary>
	public interface IClientDataUnitOfWork : IDisposable
	{
		string DatabaseName { get; }
		List<Exception> DataExceptions { get; set; }
		bool Commit();
		Task<bool> CommitAsync();
	}
}
