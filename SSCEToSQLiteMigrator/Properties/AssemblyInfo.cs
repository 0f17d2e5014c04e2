using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("ExamCentre.Tests")]
