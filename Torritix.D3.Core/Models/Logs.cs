/*
 * Serializable log record entity whose fields are all strings, with Level limited to 10
 * characters.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Torritix.D3.Core.Models;

namespace Torritix.D3.Core.Models
{
    [Serializable]
    public class Logs : Entity
    {
        public Logs()
        {
            // New records start as not deleted.
            IsDeleted = false;
        }
        public string Timestamp { get; set; }

        [MaxLength(10)]
        public string Level { get; set; }

        public string Exception { get; set; }

        public string RenderedMessage { get; set; }

        public string Properties { get; set; }
    }
}
