using System.Runtime.CompilerServices;

// The tests check the licence rules of My.Licensing.
[assembly: InternalsVisibleTo("ThumbnailServices.Tests")]
