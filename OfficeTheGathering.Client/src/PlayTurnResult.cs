namespace OfficeTheGathering.Client
{
	using System = global::System;

	/// <summary>
	/// What happened in one turn of a game user
	/// </summary>
	[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
	public class PlayTurnResult
	{
		[System.Text.Json.Serialization.JsonPropertyName("gameUser")]
		public GameUser? GameUser { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("perkType")]
		public PerkType? PerkType { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("perkSucceeded")]
		public bool? PerkSucceeded { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("messages")]
		public System.Collections.Generic.ICollection<GameUserMessage>? Messages { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("leveledUpTo")]
		public int? LeveledUpTo { get; set; }
	}
}
