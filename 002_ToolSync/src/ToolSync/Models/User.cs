/*
 * Entity for an operator account. The database assigns Id, while Index is a separate number kept
 * with the row. Password is a string so that NumericPassword can require exactly five characters
 * and leading zeros such as "01234" are kept.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ToolSync.Models;

namespace ToolSync.Models
{
    public class User
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; } 
        public int Index { get; set; }
        public string Username { get; set; }
        public string Fullname { get; set; }

        [NumericPassword] // Apply the custom validation attribute
        public string Password { get; set; } // This will be handled as a string at the UI level    
    }
}
