// The tests reach the windows' internal test seams.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("DaldeLia.Tests")]
