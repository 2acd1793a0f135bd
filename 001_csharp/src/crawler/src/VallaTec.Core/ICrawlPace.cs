/*
 * Contract for supplying the wait time between successive page visits.
 */
namespace VallaTec.Core;

public interface ICrawlPace
{
    TimeSpan BetweenPages { get; }
}
