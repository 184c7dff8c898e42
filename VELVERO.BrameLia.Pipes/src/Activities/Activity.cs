/*
 * Base for all activities: links to its stage and job, a name and display name, and inputs whose
 * keys are matched ignoring case.
 */
using System.Collections.Generic;
using System;

namespace VELVERO.BrameLia.Pipes.Activities
{
  public abstract class Activity
  {
    public Stage Stage { get; set; }
    public Job Job { get; set; }

    public string Name { get; set; }
    public string DisplayName { get; set; }
    public Dictionary<string, object> Inputs { get; set; } = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);

    public override string ToString()
    {
      return "Activity: " + Name;
    }
  }
}
