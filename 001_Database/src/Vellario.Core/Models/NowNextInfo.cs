/*
 * Current and next programme of a channel; either may be null.
 */
namespace Vellario.Core.Models;

public sealed record NowNextInfo(long ChannelId, EpgProgramme? Now, EpgProgramme? Next);
