/*
 * Defines a parameter list in dbo.ParameterLists with its field definitions and the rows of values
 * that use them. ParameterListItem reads values through Fields, so both must be loaded together
 * before item values are read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace VELVERO.BrameLia.Server.Domain
{
    [Table("ParameterLists", Schema = "dbo")]
    public class ParameterList
    {
        [Key]
        public int ParameterListId { get; set; }

        /// <summary>
        /// GlobalId is optional, while Code and Name are required.
        /// </summary>
        [MaxLength(100)]
        public string GlobalId { get; set; }

        [Required]
        [MaxLength(100)]
        public string Code { get; set; }

        [Required]
        [MaxLength(100)]
        public string Name { get; set; }

        [MaxLength(500)]
        public string Description { get; set; }

        [Required]
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// IsDeleted and DeletedAt are stored but kept out of JSON.
        /// </summary>
        [Required]
        [JsonIgnore]
        public bool IsDeleted { get; set; }

        [JsonIgnore]
        public DateTime? DeletedAt { get; set; }

        public IList<ParameterListField> Fields { get; set; }

        public IList<ParameterListItem> Items { get; set; }
    }
}
