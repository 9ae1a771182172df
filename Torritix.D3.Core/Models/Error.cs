/*
 * Stored log entry whose fields are all strings; Type is capped at 45 characters and Level at 10.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Torritix.D3.Core.Models
{
    [Serializable]
    public class Error : Entity
    {
        public Error()
        {
            // Assigned here because the DefaultValue attribute on IsDeleted sets nothing, so a new
            // Error starts as not deleted instead of null.
            IsDeleted = false;
        }
        [MaxLength(45)]
        public string Type { get; set; }
        public string Message { get; set; }
        public string Timestamp { get; set; }
        [MaxLength(10)]
        public string Level { get; set; }
        public string Exception { get; set; }
        public string RenderedMessage { get; set; }
        public string  Properties { get; set; }
    }
}
