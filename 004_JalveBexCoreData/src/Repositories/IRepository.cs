/*
 * Contract for adding, updating and persisting entities of one BaseEntity-derived type.
 */
namespace JalveBex.Core.Data.Repositories;

public interface IRepository<TEntity> where TEntity : BaseEntity
{
    TEntity AddEntity(TEntity entity);

    void SaveChanges();

    void UpdateEntity(TEntity entity);
}
