/*
 * Declares the data access contract that the update helpers use: database lifecycle calls plus
 * generic insert, update, delete and query members, each limited to types derived from Entity.
 * Most operations come in both a blocking and an awaitable form. The query members take predicates
 * and include paths as expression trees rather than delegates.
 */
using Torritix.D3.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Torritix.D3.Repository
{
    public interface IClientDataRepository
    {
        string DbName { get; set; }
        bool CreateDatabaseIfNotExist();
        bool DatabaseExists();
        bool IsDatabaseInitialized();
        Task<bool> DeleteDatabase(int coutner = 0);
        void InitializeDatabaseTables();
        void Insert<T>(T entity) where T : Entity;
        Task<T> InsertAsync<T>(T entity) where T : Entity;
        /// <summary>
        /// Returns a T; EntityUpdateHelper calls this and UpdateAsync on the children before their
        /// parent.
        /// </summary>
        T Update<T>(T entity) where T : Entity;
        Task<T> UpdateAsync<T>(T entity) where T : Entity;
        void Delete<T>(T entity) where T : Entity;
        /// <summary>
        /// Returns a task, so callers await it the way they await the other Async members.
        /// </summary>
        Task DeleteAsync<T>(T entity) where T : Entity;
        IEnumerable<T> Select<T>() where T : Entity;
        Task<IEnumerable<T>> SelectAsync<T>() where T : Entity;
        Task<List<T>> Get<T>() where T : Entity;
        Task<T> Get<T>(Expression<Func<T, bool>> predicate) where T : Entity;
        T GetById<T>(long id) where T : Entity;
        IEnumerable<T> Where<T>(Expression<Func<T, bool>> predicate) where T : Entity;
        Task<IEnumerable<T>> WhereAsync<T>(Expression<Func<T, bool>> predicate) where T : Entity;
        /// <summary>
        /// The includes are a params array, so callers may pass zero or more include expressions
        /// after the predicate.
        /// </summary>
        IEnumerable<T> WhereIncludes<T>(Expression<Func<T, bool>> predicate, params Expression<Func<T, object>>[] includes) where T : Entity;
        Task<List<T>> WhereIncludesAsync<T>(Expression<Func<T, bool>> predicate, params Expression<Func<T, object>>[] includes) where T : Entity;
        IEnumerable<T> SelectIncludes<T>(params Expression<Func<T, object>>[] includes) where T : Entity;
        Task<List<T>> SelectIncludesAsync<T>(params Expression<Func<T, object>>[] includes) where T : Entity;
    }
}
