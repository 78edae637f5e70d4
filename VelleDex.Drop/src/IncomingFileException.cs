/*
 * Carries a refusal reason as message text, matched by upload handling.
 */
namespace VelleDex.Drop;

public sealed class IncomingFileException(string reason) : Exception(reason);
