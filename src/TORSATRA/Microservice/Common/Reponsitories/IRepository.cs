/*
 * Generic async data-access contract for BaseEntity types that have a parameterless constructor,
 * covering row and entity locks, queries, counts, creation, saving, deletion and commit.
 */
using System.Linq.Expressions;
using TORSATRA.Microservice.Common.Models.Entities;

namespace TORSATRA.Microservice.Common.Reponsitories
{
  public interface IRepository<T> where T : BaseEntity, new()
  {

    Task LockEntity();
    Task RowLock(string whereCond);
    Task RowLockById(string id);
    IQueryable<T> AsQueryable();
    IEnumerable<T> Table { get; }
    /// <summary>
    /// Returns IQueryable, so callers can keep composing the query before it runs. The filter
    /// expression is optional.
    /// </summary>
    IQueryable<T> Find(Expression<Func<T, bool>>? expression = null);
    /// <summary>
    /// The result is nullable, so callers must handle the case where nothing matches.
    /// </summary>
    Task<T?> FindById(string id);
    Task<T?> FindOne(Expression<Func<T, bool>>? expression = null);
    Task<List<T>> FindAll(Expression<Func<T, bool>>? expression = null);
    Task<int> Count(Expression<Func<T, bool>>? expression = null);
    Task<bool> Any(Expression<Func<T, bool>>? expression = null);
    Task<T> Create();
    Task<T> Save(T obj, string? userId = null);
    Task DeleteById(string id, string? userId = null);
    Task Delete(T obj, string? userId = null);
    Task RemoveById(string id);
    Task Commit();
  }
}
