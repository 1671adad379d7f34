using System.Runtime.InteropServices;

// The plug-in's id: OnLoad reads it, and it names the plug-in's folders.
[assembly: Guid("588fcc62-3c87-4b61-bd56-6c4ef16fef12")]
