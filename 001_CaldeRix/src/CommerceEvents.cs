using System;

public sealed class CommerceProfile
{
    public string ProfileId;
    public string Name;
    public string Provider;
    public string RouteKey;
    public string Secret;
    public bool HasSecret;
    public string AccountIdentifier;
    public bool Enabled;
    public bool ProcessTestEvents;
    public bool AddCustomer;
    public bool CreateSale;
    public bool CreateLicense;
    public bool SendEmail;
    public DateTime CreatedUtc;
    public DateTime UpdatedUtc;
}

public sealed class CommerceProductMap
{
    public string ProductMapId;
    public string ProfileId;
    public string ProfileName;
    public string ExternalProductId;
    public string ProductId;
    public string ProductName;
    public string LicenseType;
    public int ExpirationDays;
    public bool Enabled;
}

public sealed class CommerceProductOption
{
    public string ProductId;
    public string DisplayName;
}

public sealed class CommerceFulfillmentRequest
{
    public CommerceProfile Profile;
    public CommerceParsedEvent Event;
    public CommerceFulfillmentItem Item;
    public CommerceProductMap ProductMap;
}

public sealed class CommerceEmailSettings
{
    public bool Enabled;
    public string SmtpHost;
    public int SmtpPort;
    public bool EnableTls;
    public string UserName;
    public string Password;
    public bool HasPassword;
    public string FromAddress;
    public string FromDisplayName;
    public string SubjectTemplate;
    public string BodyTemplate;
    public string AttachmentFileName;
}

public sealed class CommerceEventLogItem
{
    public string EventId;
    public string ProfileName;
    public string ProviderEventId;
    public string ExternalOrderId;
    public string EventType;
    public bool IsLive;
    public DateTime ReceivedUtc;
    public string Status;
    public string ErrorMessage;
}

public sealed class CommerceOutboxItem
{
    public string EmailId;
    public string Recipient;
    public string Subject;
    public string Status;
    public int Attempts;
    public DateTime CreatedUtc;
    public string ErrorMessage;
}
