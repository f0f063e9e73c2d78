using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("JalroVan.Tests")]
