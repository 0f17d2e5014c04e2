using System.Runtime.CompilerServices;

// The tests host the service the way the protected host factory does.
[assembly: InternalsVisibleTo("ExamCentre.Tests")]
