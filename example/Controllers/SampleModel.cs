/*
 * Body echoed by the model action; each failed field gives its own error entry.
 */
using System.ComponentModel.DataAnnotations;

namespace Example.Controllers
{
    public class SampleModel
    {
        [Required]
        public string Name { get; set; }

        [Range(1, 120)]
        public int Age { get; set; }
    }
}
