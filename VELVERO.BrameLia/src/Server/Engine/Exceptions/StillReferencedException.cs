  /*
   * Exception for an entity that other entities still point to, together with a small record that
   * describes each referencing entity by type, id and name.
   */
  using System;
using System.Collections.Generic;

namespace VELVERO.BrameLia.Server.Engine.Exceptions
{
    public class StillReferencedException : Exception
    {
        /// <summary>
        /// The parameterless form starts with an empty list, so References is non-null for callers
        /// that iterate it.
        /// </summary>
        public StillReferencedException() : base("The entity is still referenced by one or more other entities.")
        {
            References = new List<ReferencingEntity>();
        }

        /// <summary>
        /// The message counts the given list; for example, three entries give "...still referenced
        /// by 3 entities.".
        /// </summary>
        public StillReferencedException(List<ReferencingEntity> references) : base($"The entity is still referenced by {references.Count} entities.")
        {
            References = references;
        }

        public List<ReferencingEntity> References { get; set; }
    }

    public class ReferencingEntity
    {
        public ReferencingEntity()
        {
        }

        public ReferencingEntity(Type type, object id, string name)
        {
            Type = type;
            Id = id;
            Name = name;
        }

        public Type Type { get; set; }
        /// <summary>
        /// Id is typed object, so keys of any type can be stored.
        /// </summary>
        public object Id { get; set; }
        public string Name { get; set; }
    }
}
