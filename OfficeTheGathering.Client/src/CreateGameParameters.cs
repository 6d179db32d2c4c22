namespace OfficeTheGathering.Client
{
	using System = global::System;

	[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
	public class CreateGameParameters
	{
		[System.Text.Json.Serialization.JsonPropertyName("displayName")]
		[System.ComponentModel.DataAnnotations.StringLength(100)]
		public string DisplayName { get; set; } = default!;

		/// <summary>The invited users; the creator plays without being listed.</summary>
		[System.Text.Json.Serialization.JsonPropertyName("playerIds")]
		public System.Collections.Generic.ICollection<string> PlayerIds { get; set; } = new System.Collections.Generic.List<string>();
	}
}
