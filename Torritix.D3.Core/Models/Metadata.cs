/*
 * Groups NeonField values, linked by MetadataRefId, under a scope, with a flag marking that a
 * value has changed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Torritix.D3.Core.Models
{
    [Serializable]
    public class Metadata : Entity
    {
        [ForeignKey("MetadataRefId")]
        public List<NeonField> Field { get; set; }

        public bool ValueHasChanged { get; set; }

        public MetadataScope Scope { get; set; }
    }
}
