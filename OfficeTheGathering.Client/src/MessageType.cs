#pragma warning disable // Disable all warnings

namespace OfficeTheGathering.Client
{
	using System = global::System;

	/// <summary>
	/// Defines a type of message that can be sent to a game user.
	/// </summary>
	[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
	public class MessageType
	{
		private System.Collections.Generic.IDictionary<string, object> _additionalProperties;

		[System.Text.Json.Serialization.JsonPropertyName("displayName")]
		[System.ComponentModel.DataAnnotations.StringLength(100)]
		public string DisplayName { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("experience")]
		[System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
		[System.ComponentModel.DataAnnotations.RegularExpression(@"^-?(?:0|[1-9]\d*)$")]
		public int Experience { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("boredom")]
		[System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
		[System.ComponentModel.DataAnnotations.RegularExpression(@"^-?(?:0|[1-9]\d*)$")]
		public int Boredom { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("aggravation")]
		[System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
		[System.ComponentModel.DataAnnotations.RegularExpression(@"^-?(?:0|[1-9]\d*)$")]
		public int Aggravation { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("savingThrow")]
		[System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
		[System.ComponentModel.DataAnnotations.RegularExpression(@"^-?(?:0|[1-9]\d*)$")]
		public int SavingThrow { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("stamina")]
		[System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
		[System.ComponentModel.DataAnnotations.RegularExpression(@"^-?(?:0|[1-9]\d*)$")]
		public int Stamina { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("quantity")]
		[System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
		[System.ComponentModel.DataAnnotations.RegularExpression(@"^-?(?:0|[1-9]\d*)$")]
		public int Quantity { get; set; }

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
