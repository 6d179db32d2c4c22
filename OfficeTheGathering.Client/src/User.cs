#pragma warning disable // Disable all warnings

namespace OfficeTheGathering.Client
{
	using System = global::System;

	[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.7.1.0 (NJsonSchema v11.6.1.0 (Newtonsoft.Json v13.0.0.0))")]
	public class User
	{
		private System.Collections.Generic.IDictionary<string, object> _additionalProperties;

		[System.Text.Json.Serialization.JsonPropertyName("providerKey")]
		[System.ComponentModel.DataAnnotations.StringLength(100)]
		public string ProviderKey { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("displayName")]
		[System.ComponentModel.DataAnnotations.StringLength(100)]
		public string DisplayName { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("email")]
		[System.ComponentModel.DataAnnotations.StringLength(2000)]
		public string Email { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("role")]
		public int Role { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("gameUsers")]
		public System.Collections.Generic.ICollection<GameUser> GameUsers { get; set; }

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
