/*
 * Request bodies that ChatConversationWindow posts through its send delegate. The delegate
 * serializes them with snake_case names, the naming the server's replies use.
 */
namespace BriraDor;

/// <summary>Body of POST {route}/chamados; Key is the idempotency key.</summary>
public sealed record TicketMessage(string? Key, string Subject, string Description);

/// <summary>Body of POST {route}/mensagens; Key is the idempotency key.</summary>
public sealed record PostMessageRequest(string Text, string? Key, string Sender, ChatAttachmentPayload? Attachment)
{
    public const int MaximumTextLength = 2000;
}

/// <summary>Data is the base64 text of the file and Size its length in bytes.</summary>
public sealed record ChatAttachmentPayload(string Name, string Kind, string Data, long Size);

/// <summary>Empty body of POST {route}/convite.</summary>
public sealed record InviteRequest();
