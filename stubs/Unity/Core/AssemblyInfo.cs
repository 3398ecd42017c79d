// Stand-in for Unity: the start (the player's part) and the tests load assets and scenes the way the player does.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Start")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Program.Tests")]
