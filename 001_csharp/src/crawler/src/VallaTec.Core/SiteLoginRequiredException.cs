/*
 * Signals that a site demands login; a null message gets a default text.
 */
using VallaTec.Session;

namespace VallaTec.Core;

public sealed class SiteLoginRequiredException : Exception
{
    public SiteLoginRequiredException(string? message = null)
        : base(message ?? "Site login required.") { }
}
