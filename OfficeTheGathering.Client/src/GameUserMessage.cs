#pragma warning disable // Disable all warnings

namespace OfficeTheGathering.Client
{
	using System = global::System;

	/// <summary>
	/// A message of a specific type within a game
	/// </summary>
	[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
	public class GameUserMessage
	{
		private System.Collections.Generic.IDictionary<string, object> _additionalProperties;

		[System.Text.Json.Serialization.JsonPropertyName("messageTypeId")]
		[System.ComponentModel.DataAnnotations.StringLength(20)]
		public string MessageTypeId { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("messageType")]
		public MessageType MessageType { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("gameUserId")]
		[System.ComponentModel.DataAnnotations.StringLength(20)]
		public string GameUserId { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("gameUser")]
		public GameUser GameUser { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("atTurn")]
		[System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
		[System.ComponentModel.DataAnnotations.RegularExpression(@"^-?(?:0|[1-9]\d*)$")]
		public int AtTurn { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("effectsMultiplier")]
		[System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
		[System.ComponentModel.DataAnnotations.RegularExpression(@"^-?(?:0|[1-9]\d*)$")]
		public int EffectsMultiplier { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("consumed")]
		public bool Consumed { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("savingThrowFailed")]
		public bool SavingThrowFailed { get; set; }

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
