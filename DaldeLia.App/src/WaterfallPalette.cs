/*
 * Declares two palette choices, Green and Classic, with no further members.
 */
namespace DaldeLia.App;

public enum WaterfallPalette { Green, Classic }
