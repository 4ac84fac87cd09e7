using System.Runtime.InteropServices;

// The following GUID is for the ID of the typelib if this project is exposed to COM
[assembly: Guid("b7e2e2b8-4437-4cff-844d-a1f30a748f9c")]

// The library's types are not exposed to COM
[assembly: ComVisible(false)]
