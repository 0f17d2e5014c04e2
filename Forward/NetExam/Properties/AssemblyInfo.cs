using System.Runtime.CompilerServices;

// InstructorsTableAdapter.DeleteNonAdminUsers is internal: the tests and the example call it.
[assembly: InternalsVisibleTo("ExamCentre.Tests")]
[assembly: InternalsVisibleTo("AdapterExample")]
