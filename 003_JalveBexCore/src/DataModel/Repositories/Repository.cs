/*
 * Implements IRepository over one DbSet of the given context; the staging calls only change EF
 * Core's change tracker, and nothing reaches the database until SaveChanges.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace JalveBex.Core.DataModel.Repositories
{
    public class Repository<T> : IDisposable, IRepository<T> where T : BaseEntity
    {
        protected readonly JalveBexContext context;
        protected DbSet<T> Entities;

        public Repository(JalveBexContext context)
        {
            this.context = context;
            Entities = context.Set<T>();
        }

        /// <summary>
        /// Disposing the repository disposes the context passed in, so no other code may still be
        /// using that context.
        /// </summary>
        public void Dispose()
        {
            context.Dispose();
        }

        public T AddEntity(T entity)
        {
            return Entities.Add(entity).Entity;
        }

        public void DeleteEntity(T entity)
        {
            Entities.Remove(entity);
        }

        public IQueryable<T> GetAll() => Entities.AsQueryable();

        public void SaveChanges()
        {
            context.SaveChanges();
        }

        /// <summary>
        /// Attach starts tracking the entity; it writes nothing itself, SaveChanges does.
        /// </summary>
        public void UpdateEntity(T entity)
        {
            context.Attach(entity);
        }
    }
}
