/*
 * Declares two shape values, Circle and Square, with no further members.
 */
namespace DaldeLia.App;

public enum PropSpotShape
{
    Circle, Square
}
