using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Tests")]

// App.cs imports it (from SharpGLTF.Toolkit, which isn't served); nothing of it is used.
namespace SharpGLTF.Scenes { }
