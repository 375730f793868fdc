/*
 * Generic data-access contract over BaseEntity types, with add, update and delete kept separate
 * from the SaveChanges call that persists them.
 */
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Linq.Expressions;

namespace JalveBex.Core.DataModel.Repositories
{
    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        TEntity AddEntity(TEntity entity);
        void DeleteEntity(TEntity entity);
        IQueryable<TEntity> GetAll();
        void SaveChanges();
        void UpdateEntity(TEntity entity);
    }
}
