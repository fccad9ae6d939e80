/*
 * Declares an empty class that carries no data.
 */
namespace Vellario.Core.Models;

public sealed class StreamInfo
{
}
