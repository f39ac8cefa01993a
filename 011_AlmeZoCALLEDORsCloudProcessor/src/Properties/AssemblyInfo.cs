using System.Runtime.CompilerServices;

// The tests drive the program's internal job classes directly.
[assembly: InternalsVisibleTo("Backend.Tests")]
