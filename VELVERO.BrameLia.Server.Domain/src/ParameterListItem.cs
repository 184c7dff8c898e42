/*
 * Holds one row of a parameter list, with its values stored as a JSON array in DataJson. The name
 * indexer finds a value by taking the field's position among the list's fields ordered by Sort and
 * reading that array element.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VELVERO.BrameLia.Server.Domain
{
    [Table("ParameterListItems", Schema = "dbo")]
    public class ParameterListItem
    {
        [Key]
        public long ParameterListItemId { get; set; }

        [Required]
        public int ParameterListId { get; set; }

        [Required]
        public ParameterList ParameterList { get; set; }

        /// <summary>
        /// DataJson must be a JSON array with one element per field in Sort order.
        /// </summary>
        [Required]
        public string DataJson { get; set; }

        [Required]
        public bool IsActive { get; set; }

        [Required]
        public int Sort { get; set; }

        [Required]
        [JsonIgnore]
        public bool IsDeleted { get; set; }

        [JsonIgnore]
        public DateTime? DeletedAt { get; set; }

        [JsonIgnore]
        public object this[string name]
        {
            get
            {
                // The lookup needs the ParameterList reference and its Fields collection loaded;
                // otherwise it throws instead of returning a value.
                if (ParameterList == null || ParameterList.Fields == null)
                {
                    throw new Exception($"Cannot access values of ParameterListItem when ParameterList-reference and the Fields-list of the ParameterList-reference were not loaded before!");
                }

                // Names match case-insensitively; if two fields share a name, the first in Fields
                // order is taken.
                var field = ParameterList.Fields.FirstOrDefault(f => f.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));

                if (field == null)
                {
                    throw new Exception($"The field '{name}' doesn't exist on ParameterListItem {this.ParameterListItemId}!");
                }

                // Example: fields Name (Sort 1) and Code (Sort 2) give Code index 1, so
                // item["code"] on DataJson ["x","y"] returns "y".
                var sortedFields = ParameterList.Fields.OrderBy(f=>f.Sort).ToList();
                var index = sortedFields.IndexOf(field);
                
                // The JSON is parsed again on every access; text that is not an array makes
                // JArray.Parse throw.
                var array = JArray.Parse(DataJson);

                // A row shorter than the field list returns null for the missing trailing values;
                // an element that is an array or object makes the JValue cast throw.
                if (index < array.Count)
                {
                    var value = (JValue)array[index];
                    return value.Value;
                }

                return null;
            }
        }
    }
}
