using System;
using System.Linq;
using PainkillerPak;

// Usage: PakExample <pak> <folder> [files...]
// With files, creates <pak> holding them; then lists <pak> and extracts it into <folder>.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: PakExample <pak> <folder> [files...]");
    return 1;
}
try
{
    string[] files = args.Skip(2).ToArray();
    if (files.Length > 0)
    {
        Pakfile created = Pakfile.Create(args[0]);
        created.AddResources(files);
        created.Save();
    }

    Pakfile pak = new Pakfile();
    pak.Open(args[0]);
    // ResourceFiles is guarded against null, so an empty listing prints nothing and does not
    // throw.
    foreach (Resource resource in pak.ResourceFiles ?? new Resource[0])
    {
        Console.WriteLine($"{resource.Name}  {resource.Size} bytes, {resource.CompressedSize} compressed");
    }
    // The handler is attached only after the listing, so it reports extractions alone, one line
    // per resource.
    pak.OnExtraction += e => Console.WriteLine($"extracted {e.ResourceIndex}: {e.ResourceName}");
    pak.ExtractResources(pak.ResourceNames, args[1]);
    return 0;
}
catch (PakException e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
