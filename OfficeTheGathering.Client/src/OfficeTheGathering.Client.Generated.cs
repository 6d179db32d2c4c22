namespace OfficeTheGathering.Client {
    /// <summary>
    /// Base class for the generated API client services.
    /// </summary>
    public abstract class ApiClientBase
    {
        /// <summary>
        /// Gets or sets the access token provider, which when set will execute before each http request to retrive the token that will be attached as the Authorization header.
        /// </summary>
        public System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<string>> AccessTokenProvider { get; set; }

        /// <summary>
        /// Creates a new <see cref="System.Net.Http.HttpRequestMessage" /> instance.
        /// </summary>
        /// <param name="cancellationToken">The <see cref="T:System.Threading.CancellationToken" /> to use.</param>
        /// <returns>A new <see cref="System.Net.Http.HttpRequestMessage" /> instance.</returns>
        protected virtual async System.Threading.Tasks.Task<System.Net.Http.HttpRequestMessage> CreateHttpRequestMessageAsync(System.Threading.CancellationToken cancellationToken)
        {
            var request = new System.Net.Http.HttpRequestMessage();
            // Without a token provider, requests go out unauthenticated.
            if (this.AccessTokenProvider != null)
            {
                // Runs once for every request this method builds, so each request carries a
                // freshly fetched token. ConfigureAwait(false) avoids resuming on the caller's
                // synchronization context.
                var token = await this.AccessTokenProvider(cancellationToken).ConfigureAwait(false);
                // A null or empty token sends the request without an Authorization header rather
                // than with an empty bearer value.
                if (!string.IsNullOrEmpty(token))
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }
            return request;
        }
    }
}
