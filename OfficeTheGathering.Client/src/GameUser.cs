#pragma warning disable // Disable all warnings

namespace OfficeTheGathering.Client
{
	using System = global::System;

	[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
	public class GameUser
	{
		private System.Collections.Generic.IDictionary<string, object> _additionalProperties;

		[System.Text.Json.Serialization.JsonPropertyName("gameId")]
		[System.ComponentModel.DataAnnotations.StringLength(20)]
		public string GameId { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("game")]
		public Game Game { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("userId")]
		[System.ComponentModel.DataAnnotations.StringLength(20)]
		public string UserId { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("user")]
		public User User { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("gameUserMessages")]
		public System.Collections.Generic.ICollection<GameUserMessage> GameUserMessages { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("gameUserPerks")]
		public System.Collections.Generic.ICollection<GameUserPerk> GameUserPerks { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("experience")]
		[System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
		[System.ComponentModel.DataAnnotations.RegularExpression(@"^-?(?:0|[1-9]\d*)$")]
		public int Experience { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("level")]
		public int Level { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("savingThrowModifier")]
		[System.ComponentModel.DataAnnotations.RegularExpression(@"^-?(?:0|[1-9]\d*)$")]
		public int SavingThrowModifier { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("boredom")]
		[System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
		[System.ComponentModel.DataAnnotations.RegularExpression(@"^-?(?:0|[1-9]\d*)$")]
		public int Boredom { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("aggravation")]
		[System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
		[System.ComponentModel.DataAnnotations.RegularExpression(@"^-?(?:0|[1-9]\d*)$")]
		public int Aggravation { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("stamina")]
		[System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
		[System.ComponentModel.DataAnnotations.RegularExpression(@"^-?(?:0|[1-9]\d*)$")]
		public int Stamina { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("role")]
		public int Role { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("order")]
		[System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
		[System.ComponentModel.DataAnnotations.RegularExpression(@"^-?(?:0|[1-9]\d*)$")]
		public int Order { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("currentTurn")]
		[System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
		[System.ComponentModel.DataAnnotations.RegularExpression(@"^-?(?:0|[1-9]\d*)$")]
		public int CurrentTurn { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("burnedOut")]
		public bool BurnedOut { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("winner")]
		public bool Winner { get; set; }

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
