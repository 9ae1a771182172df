/*
 * Wraps a ClientDatabaseContext that subclasses assign in a unit of work: callers stage entity
 * changes on it, then call Commit or CommitAsync to save them inside one database transaction. On
 * failure the transaction is rolled back, the error is wrapped and appended to DataExceptions, and
 * false is returned instead of the exception propagating. Dispose releases the context.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Data.Entity.Validation;
using System.Threading.Tasks;

using Torritix.D3.Repository;

namespace Torritix.D3.Repository.SQLite
{
    public abstract class ClientDataUnitOfWorkBase : IDisposable
    {
        public string DatabaseName { get; }

        /// <summary>
        /// Assigned by subclasses; both commit methods dereference it, so it must be set before
        /// either is called.
        /// </summary>
        protected ClientDatabaseContext DatabaseContext
        {
            get; set;
        }

        [ImportingConstructor]
        protected ClientDataUnitOfWorkBase()
        {
        }

        /// <summary>
        /// Returns true only when SaveChanges and the transaction commit both succeed; the list is
        /// emptied first, so afterwards it holds only this call's errors.
        /// </summary>
        public bool Commit()
        {
            var returnStatus = true;
            DataExceptions.Clear();
            using (var transaction = DatabaseContext.Database.BeginTransaction())
            {
                try
                {
                    DatabaseContext.SaveChanges();
                    transaction.Commit();
                }
                catch (DbEntityValidationException e)
                {
                    // Validation failures are caught before the general handler so they get their
                    // own message; the original exception is kept as InnerException.
                    var newException = new
                                           Exception("Validation Errors", e);
                    DataExceptions.Add(newException);
                    returnStatus = false;
                    transaction.Rollback();
                }
                catch (Exception e)
                {
                    var newException = new Exception("Commit Exception", e);
                    DataExceptions.Add(newException);
                    returnStatus = false;
                    transaction.Rollback();
                }
            }

            return returnStatus;
        }

		public List<Exception> DataExceptions { get; set; }

        /// <summary>
        /// Same flow as Commit with an awaited save, but entries from earlier calls stay in
        /// DataExceptions.
        /// </summary>
        public async Task<bool> CommitAsync()
        {
            var result = true;
            using (var transaction = DatabaseContext.Database.BeginTransaction())
            {
                try
                {
                    await DatabaseContext.SaveChangesAsync();
                    transaction.Commit();
                }
                catch (DbEntityValidationException e)
                {
                    var newException = new
                                           Exception("Validation Errors", e);
                    DataExceptions.Add(newException);
                    result = false;
                    transaction.Rollback();
                }
                catch (Exception e)
                {
                    var newException = new Exception("Commit Exception", e);
                    DataExceptions.Add(newException);
                    result = false;
                    transaction.Rollback();
                }
            }

            return result;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // With false, nothing is released; only the public Dispose path frees the context.
            if (!disposing) return;

            if (DatabaseContext != null)
            {
                DatabaseContext.Dispose();
            }
        }
    }
}
