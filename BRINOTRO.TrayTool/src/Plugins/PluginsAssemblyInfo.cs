using System.Runtime.CompilerServices;

// The plug-ins' services are internal; the test project calls them directly.
[assembly: InternalsVisibleTo("BRINOTRO.Tests")]
