#pragma warning disable // Disable all warnings

namespace OfficeTheGathering.Client
{
	using System = global::System;

	/// <summary>
	/// A perk granted to a game user
	/// </summary>
	[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
	public class GameUserPerk
	{
		private System.Collections.Generic.IDictionary<string, object> _additionalProperties;

		[System.Text.Json.Serialization.JsonPropertyName("perkTypeId")]
		[System.ComponentModel.DataAnnotations.StringLength(20)]
		public string PerkTypeId { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("perkType")]
		public PerkType PerkType { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("gameUserId")]
		[System.ComponentModel.DataAnnotations.StringLength(20)]
		public string GameUserId { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("gameUser")]
		public GameUser GameUser { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("atTurn")]
		[System.ComponentModel.DataAnnotations.RegularExpression(@"^-?(?:0|[1-9]\d*)$")]
		public int? AtTurn { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("spent")]
		public bool Spent { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("success")]
		public bool? Success { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("grantedAtTurn")]
		[System.ComponentModel.DataAnnotations.RegularExpression(@"^-?(?:0|[1-9]\d*)$")]
		public int? GrantedAtTurn { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("grantedForLevel")]
		public int? GrantedForLevel { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("id")]
		[System.ComponentModel.DataAnnotations.StringLength(20)]
		public string Id { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("createdById")]
		[System.ComponentModel.DataAnnotations.StringLength(100)]
		public string CreatedById { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("createdAt")]
		public System.DateTimeOffset? CreatedAt { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("updatedById")]
		[System.ComponentModel.DataAnnotations.StringLength(100)]
		public string UpdatedById { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("updatedAt")]
		public System.DateTimeOffset? UpdatedAt { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("isDeleted")]
		public bool IsDeleted { get; set; }

		[System.Text.Json.Serialization.JsonExtensionData]
		public System.Collections.Generic.IDictionary<string, object> AdditionalProperties
		{
			get { return _additionalProperties ?? (_additionalProperties = new System.Collections.Generic.Dictionary<string, object>()); }
			set { _additionalProperties = value; }
		}

	}

}

#pragma warning restore  // Enable all warnings
