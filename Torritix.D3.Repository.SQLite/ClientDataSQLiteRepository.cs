/*
 * Provides the client database repository, exported through MEF. Every public data method opens
 * its own short-lived ClientDatabaseContext, does one read or write, and disposes it, so no
 * tracking state is shared between calls. The constructor prepares the folder chain first. The
 * file helpers all build the same path from SqlitePath, DbName and the SQLite extension. Write
 * methods stamp CreateDate or UpdateDate in UTC before saving. Update methods either copy values
 * onto the stored row or insert the given object when no row has its key. DeleteDatabase retries
 * on IO failure with a pause between tries.
 */
using D3Constants = Torritix.D3.Core.Constants;
using Torritix.D3.Core.Extensions;
using Torritix.D3.Core.Helpers;
using Torritix.D3.Core.Logging;
using Torritix.D3.Core.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.D3.Repository.SQLite
{
	/// <summary>
	/// Registered with MEF under IClientDataRepository, so consumers import it by the interface.
	/// </summary>
	[Export(typeof(IClientDataRepository))]
	public class ClientDataSQLiteRepository : IDisposable, IClientDataRepository
	{
		private string _connectionString;
		/// <summary>
		/// Raw name from the constructor; it may be null or empty, which DbName treats as unset.
		/// </summary>
		private string _dbName;
		private readonly IWin32Logging _logger = new Win32Logging();
		/// <summary>
		/// A null or empty stored name falls back to the default client database name, so an import
		/// of "" still yields a usable file name. Every file path below is built from this value.
		/// </summary>
		public string DbName { get { return string.IsNullOrEmpty(_dbName) ? D3Constants.File.DefaultClientDatabaseName : _dbName; } set { _dbName = value; } }

		/// <summary>
		/// MEF calls this constructor and supplies dbName from the export contract named "DbName".
		/// The folders are prepared here so that later file operations find SqlitePath in place.
		/// </summary>
		[ImportingConstructor]
		public ClientDataSQLiteRepository([Import("DbName")] string dbName)
		{
			_dbName = dbName;
			ClientDatabaseContext.DbName = DbName;
			EnsureSqliteDirectory();
		}

		/// <summary>
		/// Creates each missing folder in order, from TorritixPath down to SqlitePath. The last two
		/// use the secure-creation helper. An exception stops the remaining steps and is caught, so
		/// construction still completes.
		/// </summary>
		private void EnsureSqliteDirectory()
		{
			try
			{
				if (!D3Constants.File.TorritixPath.isSafeExists())
					D3Constants.File.TorritixPath.SafeCreateDirectory();

				if (!D3Constants.File.D3Path.isSafeExists())
					D3Constants.File.D3Path.SafeCreateDirectory();

				if (!D3Constants.File.ProgramDataResourcesPath.isSafeExists())
					D3Constants.File.ProgramDataResourcesPath.CreateSecureDirectory();

				if (!D3Constants.File.SqlitePath.isSafeExists())
					D3Constants.File.SqlitePath.CreateSecureDirectory();
			}
			catch (Exception ex)
			{

			}
		}

		/// <summary>
		/// The context is new and tracks nothing, so a plain object normally reaches the Add branch
		/// and is inserted on SaveChanges.
		/// </summary>
		public void Insert<T>(T entity) where T : Entity
		{
			using (var context = new ClientDatabaseContext())
			{
				DbSet<T> dataTable = context.Set<T>();
				if (IsObjectNull(entity)) return;
				// Any CreateDate the caller set is overwritten with the current UTC time.
				entity.CreateDate = DateTime.UtcNow;
				var entry = context.Entry(entity);

				if (entry.State != EntityState.Detached)
				{
					entry.State = EntityState.Modified;
				}
				else
				{
					dataTable.Add(entity);

					try
					{
						context.SaveChanges();
					}
					catch (Exception ex)
					{
						throw;
					}
				}
			}
		}

		/// <summary>
		/// Same flow as Insert, but the timestamp is set before the context opens. The method
		/// returns the object that Add gave back, or null when the entity was already tracked.
		/// </summary>
		public async Task<T> InsertAsync<T>(T entity) where T : Entity
		{
			if (IsObjectNull(entity)) return null;
			entity.CreateDate = DateTime.UtcNow;

			using (var db = new ClientDatabaseContext())
			{
				DbSet<T> dataTable = db.Set<T>();
				T result = null;
				var entry = db.Entry(entity);

				if (entry.State != EntityState.Detached)
				{
					entry.State = EntityState.Modified;
				}
				else
				{
					// DbSet.Add returns its argument, so result is the caller's own object; after
					// a successful save it carries any key the store generated.
					result = dataTable.Add(entity);

					try
					{
						await db.SaveChangesAsync();
					}
					catch (Exception ex)
					{
						throw;
					}
				}

				return result;
			}
		}

		/// <summary>
		/// Looks up the stored row by Id. If found, SetValues copies the scalar properties of
		/// updated onto it before saving. If not, updated is inserted. The
		/// method returns the found row, now holding the new values, or updated when no row had that
		/// Id, and null when the save failed. CreateDate is left as given.
		/// </summary>
		public async Task<T> UpdateIncludesAsync<T>(T updated) where T : Entity
		{
			using (var db = new ClientDatabaseContext())
			{
				if (updated == null)
					return null;

				updated.UpdateDate = DateTime.UtcNow;
				var dataTable = db.Set<T>();
				T existing = await db.Set<T>().FindAsync(updated.Id);

				try
				{
					if (existing != null)
					{
						db.Entry(existing).CurrentValues.SetValues(updated);
						await db.SaveChangesAsync();
					}
					else
					{
						dataTable.Add(updated);
						KeepStoredRows(db, updated);
						await db.SaveChangesAsync();
					}
				}
				catch (Exception ex)
				{
					return null;
				}

				return existing ?? updated;
			}
		}

		/// <summary>
		/// Same flow as UpdateIncludesAsync, except that a missing CreateDate is filled in as well.
		/// </summary>
		public async Task<T> UpdateAsync<T>(T updated) where T : Entity
		{
			using (var db = new ClientDatabaseContext())
			{
				if (updated == null)
					return null;

				updated.UpdateDate = DateTime.UtcNow;

				// CreateDate is nullable; when it is null it gets the current UTC time, so a
				// record written through this path carries both timestamps.
				if (updated.CreateDate == null)
				{
					updated.CreateDate = DateTime.UtcNow;
				}

				var dataTable = db.Set<T>();
				T existing = await db.Set<T>().FindAsync(updated.Id);

				try
				{
					if (existing != null)
					{
						db.Entry(existing).CurrentValues.SetValues(updated);
						await db.SaveChangesAsync();
					}
					else
					{
						dataTable.Add(updated);
						KeepStoredRows(db, updated);
						await db.SaveChangesAsync();
					}
				}
				catch (Exception ex)
				{
					return null;
				}

				return existing ?? updated;
			}
		}

		/// <summary>
		/// Synchronous form of UpdateAsync. It returns the row found by Id, updated in place, or
		/// updated when none existed, and null when the save failed.
		/// </summary>
		public T Update<T>(T updated) where T : Entity
		{
			if (updated == null)
				return null;

			updated.UpdateDate = DateTime.UtcNow;

			if (updated.CreateDate == null)
			{
				updated.CreateDate = DateTime.UtcNow;
			}

			using (var db = new ClientDatabaseContext())
			{
				DbSet<T> dataTable = db.Set<T>();
				// Find checks the context's local cache before the store; with a fresh context it
				// always queries the database.
				T existing = dataTable.Find(updated.Id);

				try
				{
					if (existing != null)
					{
						db.Entry(existing).CurrentValues.SetValues(updated);
						db.SaveChanges();
					}
					else
					{
						dataTable.Add(updated);
						KeepStoredRows(db, updated);
						db.SaveChanges();
					}
				}
				catch (Exception ex)
				{
					return null;
				}

				return existing ?? updated;
			}
		}

		/// <summary>
		/// Marks the given object Deleted in a fresh context and saves, so EF issues a DELETE keyed
		/// by its Id. Only the key needs to be valid. A fresh context never tracks the object as
		/// Deleted, so the first branch runs, and setting the state attaches it.
		/// </summary>
		public void Delete<T>(T entity) where T : Entity
		{
			if (IsObjectNull(entity)) return;

			using (var context = new ClientDatabaseContext())
			{
				DbSet<T> dataTable = context.Set<T>();
				var entry = context.Entry(entity);

				if (entry.State != EntityState.Deleted)
				{
					entry.State = EntityState.Deleted;
				}
				else
				{
					dataTable.Attach(entity);
					dataTable.Remove(entity);
				}

				try
				{
					context.SaveChanges();
				}
				catch (Exception ex)
				{
					throw;
				}
			}
		}

		/// <summary>
		/// Same steps as Delete with an asynchronous save; the returned task carries a failed save.
		/// </summary>
		public async Task DeleteAsync<T>(T entity) where T : Entity
		{
			if (IsObjectNull(entity)) return;

			using (var db = new ClientDatabaseContext())
			{
				DbSet<T> dataTable = db.Set<T>();
				var entry = db.Entry(entity);

				if (entry.State != EntityState.Deleted)
				{
					entry.State = EntityState.Deleted;
				}
				else
				{
					dataTable.Attach(entity);
					dataTable.Remove(entity);
				}

				try
				{
					await db.SaveChangesAsync();
				}
				catch (Exception ex)
				{
					throw;
				}
			}
		}

		/// <summary>
		/// ToList materializes the whole table before the context is disposed, so the result stays
		/// usable afterwards. A DbException yields null instead of a list.
		/// </summary>
		public IEnumerable<T> Select<T>() where T : Entity
		{
			using (var context = new ClientDatabaseContext())
			{
				var dataTable = context.Set<T>();

				try
				{
					return dataTable.ToList();
				}
				catch (DbException ex)
				{
				}

				return null;
			}
		}

		/// <summary>
		/// Asynchronous form of Select; a DbException likewise yields null.
		/// </summary>
		public async Task<IEnumerable<T>> SelectAsync<T>() where T : Entity
		{
			using (var context = new ClientDatabaseContext())
			{
				try
				{
					var dataTable = context.Set<T>();
					return await dataTable.ToListAsync();
				}
				catch (DbException ex)
				{
				}

				return null;
			}
		}

		/// <summary>
		/// Same query as SelectAsync, but any exception reaches the caller and the result is a
		/// concrete List.
		/// </summary>
		public async Task<List<T>> Get<T>() where T : Entity
		{
			using (var db = new ClientDatabaseContext())
			{
				List<T> result = await db.Set<T>().ToListAsync();
				return result;
			}
		}

		/// <summary>
		/// Returns the first row matching the predicate, or null.
		/// </summary>
		public async Task<T> Get<T>(Expression<Func<T, bool>> predicate) where T : Entity
		{
			using (var db = new ClientDatabaseContext())
			{
				return await db.Set<T>().FirstOrDefaultAsync(predicate);
			}
		}

		/// <summary>
		/// Returns the row whose key equals id, or null. The entity is detached once the context
		/// closes.
		/// </summary>
		public T GetById<T>(long id) where T : Entity
		{
			using (var db = new ClientDatabaseContext())
			{
				return db.Set<T>().Find(id);
			}
		}

		/// <summary>
		/// EF translates the predicate to SQL, so it may only use members EF can translate. An
		/// untranslatable predicate raises NotSupportedException, which this catch does not handle.
		/// Results are listed before disposal; a DbException yields null.
		/// </summary>
		public IEnumerable<T> Where<T>(Expression<Func<T, bool>> predicate) where T : Entity
		{
			using (var db = new ClientDatabaseContext())
			{
				var dataTable = db.Set<T>();

				try
				{
					return dataTable.Where(predicate).ToList();
				}
				catch (DbException)
				{

				}

				return null;
			}
		}

		/// <summary>
		/// Asynchronous form of Where with the same null-on-DbException result.
		/// </summary>
		public async Task<IEnumerable<T>> WhereAsync<T>(Expression<Func<T, bool>> predicate) where T : Entity
		{
			using (var db = new ClientDatabaseContext())
			{
				try
				{
					var dataTable = db.Set<T>();
					return await dataTable.Where(predicate).ToListAsync();
				}
				catch (DbException ex)
				{

				}

				return null;
			}
		}

		/// <summary>
		/// Aggregate chains one Include per expression; for example, p1 and p2 give
		/// Set.Include(p1).Include(p2). Those navigation properties are therefore loaded eagerly
		/// before the context closes. An empty array leaves the query unchanged.
		/// </summary>
		public IEnumerable<T> WhereIncludes<T>(Expression<Func<T, bool>> predicate, params Expression<Func<T, object>>[] includes) where T : Entity
		{
			if (includes == null)
			{
				// A params array is null only when a caller passes null explicitly. It is reported
				// as a DataException wrapping ArgumentNullException.
				throw new DataException("Where Include Error", new ArgumentNullException("includes"));
			}

			using (var db = new ClientDatabaseContext())
			{
				IQueryable<T> dataset = db.Set<T>().AsQueryable();
				dataset = includes.Aggregate(dataset, (current, include) => current.Include(include));
				return dataset.Where(predicate).ToList();
			}
		}

		/// <summary>
		/// Asynchronous form of WhereIncludes with the same include chaining and null check.
		/// </summary>
		public async Task<List<T>> WhereIncludesAsync<T>(Expression<Func<T, bool>> predicate, params Expression<Func<T, object>>[] includes) where T : Entity
		{
			if (includes == null)
			{
				throw new DataException("Where Include Async Error", new ArgumentNullException("includes"));
			}

			using (var db = new ClientDatabaseContext())
			{
				IQueryable<T> dataset = db.Set<T>().AsQueryable();
				dataset = includes.Aggregate(dataset, (current, include) => current.Include(include));
				return await dataset.Where(predicate).ToListAsync();
			}
		}

		/// <summary>
		/// Like WhereIncludes without a filter: it returns every row with the requested navigation
		/// properties loaded.
		/// </summary>
		public IEnumerable<T> SelectIncludes<T>(params Expression<Func<T, object>>[] includes) where T : Entity
		{
			if (includes == null)
			{
				throw new DataException("Select Includes Error", new ArgumentNullException("includes"));
			}

			using (var db = new ClientDatabaseContext())
			{
				IQueryable<T> dataset = db.Set<T>().AsQueryable();
				dataset = includes.Aggregate(dataset, (current, include) => current.Include(include));
				return dataset.ToList();
			}
		}

		/// <summary>
		/// Asynchronous form of SelectIncludes.
		/// </summary>
		public async Task<List<T>> SelectIncludesAsync<T>(params Expression<Func<T, object>>[] includes) where T : Entity
		{
			if (includes == null)
			{
				throw new DataException("Select Includes Async Error", new ArgumentNullException("includes"));
			}

			using (var db = new ClientDatabaseContext())
			{
				IQueryable<T> dataset = db.Set<T>().AsQueryable();
				dataset = includes.Aggregate(dataset, (current, include) => current.Include(include));
				return await dataset.ToListAsync();
			}
		}


		private bool IsObjectNull(object entity)
		{
			return entity == null;
		}

		/// <summary>
		/// Add also adds every row that updated refers to. Those with an Id are already stored (the
		/// update helpers write children first), so they are saved as updates, which also writes
		/// the keys that link them to updated; only updated itself is inserted.
		/// </summary>
		private static void KeepStoredRows(DbContext db, Entity updated)
		{
			foreach (var entry in db.ChangeTracker.Entries<Entity>().Where(e => e.Entity != updated && e.Entity.Id != 0).ToList())
				entry.State = EntityState.Modified;
		}

		/// <summary>
		/// True only when both the SQLite folder and the file named DbName plus the SQLite
		/// extension exist.
		/// </summary>
		public bool DatabaseExists()
		{
			var dbPath = Path.Combine(D3Constants.File.SqlitePath, DbName + D3Constants.File.SqliteFileType);
			var sqlitePathExists = D3Constants.File.SqlitePath.isSafeExists();
			var dbExists = dbPath.isSafeExists();
			return sqlitePathExists && dbExists;
		}

		/// <summary>
		/// An existing zero-length file counts as not initialized. SQLiteConnection.CreateFile
		/// produces an empty file, so a database made by CreateDatabase stays uninitialized until
		/// its schema is written.
		/// </summary>
		public bool IsDatabaseInitialized()
		{
			if (!DatabaseExists())
				return false;

			var fileLength = new FileInfo(Path.Combine(D3Constants.File.SqlitePath, DbName + D3Constants.File.SqliteFileType)).Length;
			return fileLength > 0;
		}

		/// <summary>
		/// Returns true when no file exists or the delete succeeds. On an IOException, such as a
		/// locked file, it waits 500 ms and recurses with counter + 1. It gives up when a failing
		/// call has counter above 10, so starting from 0 it tries at most 12 times with 11 pauses.
		/// Each retry checks File.Exists again first.
		/// </summary>
		public async Task<bool> DeleteDatabase(int counter = 0)
		{
			var dbPath = Path.Combine(D3Constants.File.SqlitePath, DbName + D3Constants.File.SqliteFileType);
			if (!File.Exists(dbPath))
				return true;

			try
			{
				// The delete runs on a thread-pool task, and ConfigureAwait(false) lets the
				// continuation run without the caller's synchronization context.
				await System.Threading.Tasks.Task.Run(() =>
				{
					dbPath.SafeDeleteFile();
				}).ConfigureAwait(false);
			}
			catch (IOException ioe)
			{
				if (counter > 10)
				{
					return false;
				}

				// Thread.Sleep blocks the current thread for the whole pause.
				Thread.Sleep(500);
				return await DeleteDatabase(++counter).ConfigureAwait(false);
			}

			return true;
		}

		/// <summary>
		/// Returns true only when this call created the file; it returns false both when the file
		/// already existed and when creation did not succeed.
		/// </summary>
		public bool CreateDatabaseIfNotExist()
		{
			bool dbExists = DatabaseExists();

			if (dbExists)
			{
				return false;
			}

			var created = CreateDatabase();

			if (created)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Registers an EF initializer that migrates the schema to the latest version through
		/// SqLiteConfiguration. EF runs it on the first use of ClientDatabaseContext in the app
		/// domain, so it must be called before any data method.
		/// </summary>
		public void InitializeDatabaseTables()
		{
			Database.SetInitializer(new MigrateDatabaseToLatestVersion<ClientDatabaseContext, SqLiteConfiguration>());
		}

		/// <summary>
		/// Creates the file, then reports success only if both the folder and the file exist
		/// afterwards.
		/// </summary>
		private bool CreateDatabase()
		{
			var dbPath = Path.Combine(D3Constants.File.SqlitePath, DbName + D3Constants.File.SqliteFileType);
			var sqlitePathExists = D3Constants.File.SqlitePath.isSafeExists();
			SQLiteConnection.CreateFile(dbPath);
			var dbExists = dbPath.isSafeExists();

			return sqlitePathExists && dbExists;
		}

		/// <summary>
		/// Each method disposes its own context, so this object holds nothing to release.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
		}
	}
}
