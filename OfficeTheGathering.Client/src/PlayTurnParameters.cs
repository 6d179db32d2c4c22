namespace OfficeTheGathering.Client
{
	using System = global::System;

	[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
	public class PlayTurnParameters
	{
		[System.Text.Json.Serialization.JsonPropertyName("gameUserId")]
		[System.ComponentModel.DataAnnotations.StringLength(20)]
		public string GameUserId { get; set; } = default!;

		/// <summary>The perk played this turn, if any.</summary>
		[System.Text.Json.Serialization.JsonPropertyName("gameUserPerkId")]
		[System.ComponentModel.DataAnnotations.StringLength(20)]
		public string? GameUserPerkId { get; set; }
	}
}
