using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Components.Session
{
    /// <summary>
    /// What the UI shows about the signed-in session.
    /// </summary>
    public class SessionDetails
    {
        [JsonPropertyName("username")]
        public string Username { get; set; }

        /// <summary>
        /// When the claims token (and so the sign-in) expires, UTC.
        /// </summary>
        [JsonPropertyName("expires")]
        public DateTime? Expires { get; set; }

        [JsonPropertyName("claimsTokenExpired")]
        public bool ClaimsTokenExpired { get; set; }

        [JsonPropertyName("sites")]
        public List<SiteDetails> Sites { get; set; } = new();

        [JsonPropertyName("suspended")]
        public bool Suspended { get; set; }

        [JsonPropertyName("suspendedByPolicy")]
        public bool SuspendedByPolicy { get; set; }

        [JsonPropertyName("portalBannerShown")]
        public bool PortalBannerShown { get; set; }
    }
}
