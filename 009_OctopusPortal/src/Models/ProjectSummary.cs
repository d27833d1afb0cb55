/*
 * Holds a project's id, name and slug, with Name the only field marked Required; either
 * constructor may be used.
 */
using System.ComponentModel.DataAnnotations;

namespace Octopus.Portal.Models
{
  public class ProjectSummary
  {
    public ProjectSummary()
    {
    }

    public ProjectSummary(string id, string name, string slug)
    {
      Id = id;
      Name = name;
      Slug = slug;
    }
    
    public string Id { get; set; }

    [Required]
    public string Name { get; set; }

    public string Slug { get; set; }
  }
}
