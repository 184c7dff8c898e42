/*
 * Defines the root JSON document of the V200 model and adds these members to those inherited from
 * the base TestModel. It holds application and model version strings, a creation time, and one
 * list each of datasources, tests, suites, snippets, parameter lists and script methods.
 */
using System;
using System.Collections.Generic;
using VELVERO.BrameLia.Server.Domain;
using VELVERO.BrameLia.Server.Domain.Model;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;

namespace VELVERO.BrameLia.Server.Domain.Model.V200
{
    public class TestModel : Server.Domain.Model.TestModel
    {
        [JsonProperty(Required = Required.Always)]
        public string Application { get; set; }
        
        [JsonProperty(Required = Required.Always)]
        public string ApplicationVersion { get; set; }
        
        [JsonProperty(Required = Required.Always)]
        public string ModelVersion { get; set; }
        
        [DataType(DataType.DateTime)]
        [JsonProperty(Required = Required.AllowNull, NullValueHandling = NullValueHandling.Ignore)]
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Every list here is Required.Always, so a document must carry each of them, empty if need
        /// be, and never null.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public List<Datasource> Datasources { get; set; }

        [JsonProperty(Required = Required.Always)]
        public List<Test> Tests { get; set; }

        [JsonProperty(Required = Required.Always)]
        public List<Suite> Suites { get; set; }
        
        [JsonProperty(Required = Required.Always)]
        public List<Snippet> Snippets { get; set; }

        [JsonProperty(Required = Required.Always)]
        public List<ParameterList> ParameterLists { get; set; }

        [JsonProperty(Required = Required.Always)]
        public List<ScriptMethod> ScriptMethods { get; set; }
    }
}
