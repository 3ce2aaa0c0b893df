using EvraTia.Shared.Library.Services;
using NortaLio.Models;

namespace NortaLio.Services;

/// <summary>
/// What a chat request sends to the model: the user turns gathered here, newest last, and at most
/// one approved extract, which is checked and used up when the messages are built.
/// </summary>
internal sealed class AiOutboundContext
{
    private readonly List<string> _turns = [];

    public void AddUser(string content) => _turns.Add(content);

    public static bool CanSend(AiOutboundExtract extract, AiDataSharingPolicy policy, AiDataSharingMode? chatLimit)
        => extract.CanSend(policy, chatLimit);

    /// <summary>
    /// At most maxMessages messages: the newest turns, then the extract if one is given. An extract
    /// the policy no longer allows, or one already sent, throws InvalidOperationException.
    /// </summary>
    public IReadOnlyList<RenbeToChatMessage> BuildMessages(int maxMessages, AiOutboundExtract? extract,
        AiDataSharingPolicy? policy, AiDataSharingMode? chatLimit)
    {
        var messages = _turns.TakeLast(Math.Max(0, extract is null ? maxMessages : maxMessages - 1))
            .Select(RenbeToChatMessage.User).ToList();
        if (extract is not null)
            messages.Add(RenbeToChatMessage.User("A felhasználó által megosztott adatkivonat:\n"
                + extract.Consume(policy ?? throw new ArgumentNullException(nameof(policy)), chatLimit)));
        return messages;
    }
}
