using System.Collections.Specialized;

/// <summary>
/// Persisted webhook endpoint profile.
/// </summary>
public sealed class CommerceProfile
{
    public string ProfileId { get; set; }
    public string Name { get; set; }
    public string Provider { get; set; }
    public string RouteKey { get; set; }
    public string Secret { get; set; }
    public bool HasSecret { get; set; }
    public string AccountIdentifier { get; set; }
    public bool Enabled { get; set; }
    public bool ProcessTestEvents { get; set; }
    public bool AddCustomer { get; set; }
    public bool CreateSale { get; set; }
    public bool CreateLicense { get; set; }
    public bool SendEmail { get; set; }
    public System.DateTime CreatedUtc { get; set; }
    public System.DateTime UpdatedUtc { get; set; }
}

/// <summary>
/// Maps one external commerce product or plan to a Control Panel Product and licence rule.
/// </summary>
public sealed class CommerceProductMap
{
    public string ProductMapId { get; set; }
    public string ProfileId { get; set; }
    public string ProfileName { get; set; }
    public string ExternalProductId { get; set; }
    public string ProductId { get; set; }
    public string ProductName { get; set; }
    public string LicenseType { get; set; }
    public int ExpirationDays { get; set; }
    public bool Enabled { get; set; }
}

/// <summary>
/// Product choice presented while editing a profile's product maps.
/// </summary>
public sealed class CommerceProductOption
{
    public string ProductId { get; set; }
    public string DisplayName { get; set; }
}

/// <summary>
/// Administrator-facing webhook event record.
/// </summary>
public sealed class CommerceEventLogItem
{
    public string EventId { get; set; }
    public string ProfileName { get; set; }
    public string ProviderEventId { get; set; }
    public string ExternalOrderId { get; set; }
    public string EventType { get; set; }
    public bool IsLive { get; set; }
    public System.DateTime ReceivedUtc { get; set; }
    public string Status { get; set; }
    public string ErrorMessage { get; set; }
}

/// <summary>
/// Provider-neutral representation of a webhook request. It keeps payment-provider code
/// independent of System.Web.HttpContext.
/// </summary>
public sealed class CommerceWebhookRequest
{
    public string Method { get; set; }
    public string ContentType { get; set; }
    public byte[] RawBody { get; set; }
    public NameValueCollection Form { get; set; }
    public NameValueCollection Query { get; set; }
    public NameValueCollection Headers { get; set; }

    public string GetParameter(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return string.Empty;
        }

        var value = Form == null ? null : Form[name];
        return value ?? (Query == null ? string.Empty : Query[name]) ?? string.Empty;
    }

    public NameValueCollection GetAllParameters()
    {
        var values = new NameValueCollection(System.StringComparer.OrdinalIgnoreCase);
        if (Query != null)
        {
            foreach (var key in Query.AllKeys)
            {
                if (key != null)
                {
                    values[key] = Query[key];
                }
            }
        }
        if (Form != null)
        {
            foreach (var key in Form.AllKeys)
            {
                if (key != null)
                {
                    values[key] = Form[key];
                }
            }
        }

        return values;
    }
}

/// <summary>
/// Provider-neutral plain-text webhook response.
/// </summary>
public sealed class CommerceWebhookResponse
{
    public int StatusCode { get; set; }
    public string ContentType { get; set; }
    public string Body { get; set; }

    public static CommerceWebhookResponse Ok(string body)
    {
        return new CommerceWebhookResponse
        {
            StatusCode = 200,
            ContentType = "text/plain",
            Body = body ?? string.Empty
        };
    }
}

/// <summary>
/// Raised for invalid HMAC signatures or provider callback verification failures.
/// </summary>
public sealed class CommerceAuthenticationException : System.Exception
{
    public CommerceAuthenticationException(string message) : base(message)
    {
    }
}

/// <summary>
/// Raised when stored profile or product-map configuration is unsafe/incomplete.
/// </summary>
public sealed class CommerceConfigurationException : System.Exception
{
    public CommerceConfigurationException(string message) : base(message)
    {
    }
}
