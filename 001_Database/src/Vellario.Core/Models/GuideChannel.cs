/*
 * Pairs one channel with a mutable list of its EPG programmes.
 */
namespace Vellario.Core.Models;

public sealed record GuideChannel(Channel Channel, List<EpgProgramme> Programmes);
