/*
 * Describes input a validated activity asks for: the input kind, the parameter that receives it,
 * text length or numeric limits, selectable options, and the rejected and default values.
 * Newtonsoft.Json writes InputType as its name, for example "Selection", rather than as a number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;

namespace VELVERO.BrameLia.Pipes.Validation
{
  public enum InputType {
    Text,
    Datasource,
    Selection
  }

  public class ActivityValidationInputRequest : ActivityValidationRequest
  {
    [JsonConverter(typeof(StringEnumConverter))]
    public InputType InputType { get; set; }
    public string ParameterName { get; set; }
    public string Label { get; set; }
    public string Description { get; set; }

    // Text
    public int? MinLength { get; set; }
    public int? MaxLength { get; set; }
    
    // Number
    public decimal? Min { get; set; }
    public decimal? Max { get; set; }

    // Selection
    public List<InputOption> Options { get; set; }
  

    // Values
    public object InvalidValue { get; set; }
    public object DefaultValue { get; set; }
    public Dictionary<string, object> Payload { get; set; } // Additional Informations to be able to offer a better UX
  }

  /// <summary>
  /// One selectable choice, with an id, a label and an order value.
  /// </summary>
  public class InputOption
  {
    public string Id { get; set; }
    public string Label { get; set; }
    public int Order { get; set; }
  }
}
