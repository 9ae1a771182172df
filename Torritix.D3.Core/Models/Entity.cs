/*
 * Base for the persisted models: an integer key, nullable create, update and delete timestamps and
 * a soft-delete flag. Deriving from MarshalByRefObject lets instances be used by reference across
 * application domains.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Torritix.D3.Core.Models
{
    // Entity class.  For more information see: http://blogs.msdn.com/b/adonet/archive/2011/02/07/using-dbcontext-in-ef-feature-ctp5-part-1-introduction-and-model.aspx
    [Serializable]
    public abstract class Entity : MarshalByRefObject
    {
        [Key]
        public int Id { get; set; }

        public DateTime? CreateDate { get; set; }

        public DateTime? UpdateDate { get; set; }

        public DateTime? DeleteDate { get; set; }

        /// <summary>
        /// DefaultValue is metadata only and assigns nothing, so IsDeleted stays null until code
        /// sets it.
        /// </summary>
        [DefaultValue(false)]
        public bool? IsDeleted { get; set; }
    }
}
