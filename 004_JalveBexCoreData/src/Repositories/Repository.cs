using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;

namespace JalveBex.Core.Data.Repositories;

public class Repository<T> : IDisposable, IRepository<T> where T : BaseEntity
{
    protected readonly JalveBexContext context;
    protected DbSet<T> Entities;

    public Repository(JalveBexContext context)
    {
        this.context = context;
        this.Entities = context.Set<T>();
    }

    public void Dispose()
    {
        // Disposing the repository disposes the shared context, so other repositories using it
        // stop working.
        context.Dispose();
    }

    /// <summary>
    /// The entity is only tracked; nothing is written until SaveChanges.
    /// </summary>
    public T AddEntity(T entity) => Entities.Add(entity).Entity;

    public IQueryable<T> GetAll() => Entities.AsQueryable();

    public void SaveChanges() => context.SaveChanges();

    public void UpdateEntity(T entity)
    {
        // Update tracks the entity as modified, so edits made before this call are saved
        // on SaveChanges.
        context.Update(entity);
    }
}
