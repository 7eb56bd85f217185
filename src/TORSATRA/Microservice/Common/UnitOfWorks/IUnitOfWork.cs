/*
 * Contract around an Entity Framework Core DbContext and its current IDbContextTransaction, with
 * lock helpers for BaseEntity types plus commit, rollback, save and disposal.
 */
using System.Data;
using TORSATRA.Microservice.Common.Models.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace TORSATRA.Microservice.Common.UnitOfWorks
{
    public interface IUnitOfWork<TContext> where TContext : DbContext
    {
        TContext Context { get; }
        IDbContextTransaction Transaction { get; }

        Task CreateTransaction();
        Task CreateTransaction(TContext context);
        /// <summary>
        /// The IsolationLevel type comes from System.Data, so callers can choose the isolation
        /// level for the new transaction.
        /// </summary>
        Task CreateTransaction(IsolationLevel isolationLevel);
        Task EntityLock<T>() where T : BaseEntity;
        Task RowLock<T>(string whereCond) where T : BaseEntity;
        Task RowLockById<T>(string id) where T : BaseEntity;
        Task Commit();
        Task Rollback();
        Task Save();
        Task DisposeTransaction();
    }
}
