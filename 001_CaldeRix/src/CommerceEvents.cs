/*
 * Plain data holders shared by the commerce code: a fulfillment request bundling profile, parsed
 * event, item and product map, plus SMTP and template settings and one email outbox row as listed
 * by the manager.
 */
using System;

public sealed class CommerceParsedEvent
{
}

public sealed class CommerceFulfillmentItem
{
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
    /// <summary>
    /// True when a stored password exists, even when Password is left empty because the caller did
    /// not ask for it.
    /// </summary>
    public bool HasPassword;
    public string FromAddress;
    public string FromDisplayName;
    public string SubjectTemplate;
    public string BodyTemplate;
    public string AttachmentFileName;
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
