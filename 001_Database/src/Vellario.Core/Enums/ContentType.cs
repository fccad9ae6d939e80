namespace Vellario.Core.Enums;

/// <summary>Kind of catalog content; the numbers are stored in the database.</summary>
public enum ContentType
{
    /// <summary>
    /// Favorite keys embed this number, as in "5:1:m7" for a movie.
    /// </summary>
    Live = 0,
    Movie = 1,
    Series = 2
}
