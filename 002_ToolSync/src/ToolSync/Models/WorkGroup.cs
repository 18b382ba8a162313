/*
 * Entity that groups presets under a name. Presets starts as an empty collection so code can add
 * to it without a null check, and each Preset links back through its WorkGroupId.
 */
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ToolSync.Models
{
    public class WorkGroup
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }
        public string Name { get; set; }
        public ObservableCollection<Preset> Presets { get; set; } = new ObservableCollection<Preset>(); 
    }
}
