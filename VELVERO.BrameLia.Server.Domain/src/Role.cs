/*
 * Extends the ASP.NET Core Identity role with a description of at most 500 characters and a
 * required RoleType.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Identity;

namespace VELVERO.BrameLia.Server.Domain
{
    public class Role : IdentityRole
    {
        public Role()
        {
        }

        /// <summary>
        /// Hands the name to IdentityRole, which sets it as the role name.
        /// </summary>
        public Role(string name) : base(name)
        {
        }

        [MaxLength(500)]
        public string Description { get; set; }

        [Required]
        public RoleType RoleType { get; set; }
    }
}
