/*
 * Keeps an in-memory list of a pak archive's entries and applies every rename, replacement,
 * insertion and deletion to that list, touching the disk only in Open, Save and extraction. Open
 * reads a 5-byte header, made of a one-byte compression flag and a four-byte footer offset, then
 * reads the footer of entries. Each footer entry holds a name whose stored bytes are produced by
 * PakHelper from the entry's position, plus an offset, a size and a compressed size. Edits only
 * flag entries (Deleted, or FromLocal with a LocalSource path) or reorder the array, so name bytes
 * are regenerated whenever positions change. Save streams each surviving entry's data into a
 * temporary file, writes a fresh footer, swaps that file in for the pak, and then drops deleted
 * entries from the list. Extraction reads bytes back from the pak or copies the local source,
 * decompressing when the header flag is set.
 */
using System;
using System.IO;

namespace PainkillerPak
{
    /// <summary>
    ///    Pakfile class.
    ///    This is the main class to work with painkiller pak files.
    ///    Use Open to load a pak. Use Save to write the changes back to the pak file.
    ///
    ///    	OnExtraction - This event is triggered when a resource is being extracted from the pak.
    ///</summary>
    public sealed class Pakfile
    {
        /// <summary>
        ///		Event for subscribing OnExtraction delegates.
        ///		Is being called for every extracted resource.
        ///		You can use this to track progress.
        /// </summary>
        public event ExtractionHandler OnExtraction;

        /// <summary>
        ///		PakInfo class that holds a mirrored version of the pak file
        ///		so we don't have to work directly on the pak file.
        /// </summary>
        private PakInfo pak;

        /// <summary>
        ///		Flag that determines if the pak has pending unsaved changes.
        /// </summary>
        private bool bChanged;

        /// <summary>
        ///		String holding the filename of the currently loaded pak.
        /// </summary>
        private string sFilename;

        /// <summary>
        ///		Accessor for the Changed flag.
        /// </summary>
        public bool Changed
        {
            // Set by Create and by every successful rename, replace, add or delete; only Save
            // clears it back to false.
            get { return bChanged; }
        }

        /// <summary>
        ///		Accessor for the filename.
        /// </summary>
        public string Filename
        {
            // Set by Create and Open. Save reads the data of unchanged entries from this path and
            // then replaces the file at it. Extraction of entries that are not FromLocal also
            // reads from it.
            get { return sFilename; }
        }

        /// <summary>
        ///		Accessor for the resource names.
        /// </summary>
        public string[] ResourceNames
        {
            get
            {
                // Getter lists the current names of entries not pending deletion, in array order.
                // With deletions pending, a name's position here can be lower than the internal
                // index the int-based methods take: five entries with index 1 deleted give four
                // names, and position 1 here is internal index 2.
                if (pak == null)
                {
                    throw new PakException("Pak is null!", new NullReferenceException());
                }
                // An empty list yields an empty array, unlike ResourceFiles, which yields null in
                // the same case.
                if (pak.Resources.Length == 0)
                {
                    return new string[0];
                }
                int _internalIter = 0;
                // Sized to the survivors only: 5 entries with 2 flagged deleted give an array of
                // 3, filled by the separate counter _internalIter.
                string[] names = new string[pak.Resources.Length - DeletedResources];
                for (int i = 0; i < pak.Resources.Length; i++)
                {
                    if (!pak.Resources[i].Deleted)
                    {
                        names[_internalIter] = pak.Resources[i].DecryptedName;
                        _internalIter++;
                    }
                }
                return names;
            }
        }

        /// <summary>
        ///		Accessor for the resources.
        /// </summary>
        public Resource[] ResourceFiles
        {
            get
            {
                // Builds one Resource per entry not pending deletion, copying its name, size and
                // compressed size. Sizes of replaced or added entries reflect their files only
                // after Save, because Save is where local files are measured.
                if (pak == null)
                {
                    throw new PakException("Pak is null!", new NullReferenceException());
                }
                if (pak.Resources.Length == 0)
                {
                    // Returns null, not an empty array, when the pak has no entries, so callers
                    // must check for null.
                    return null;
                }
                int _internalIter = 0;
                Resource[] resources = new Resource[pak.Resources.Length - DeletedResources];
                for (int i = 0; i < pak.Resources.Length; i++)
                {
                    if (!pak.Resources[i].Deleted)
                    {
                        resources[_internalIter].Name = pak.Resources[i].DecryptedName;
                        resources[_internalIter].Size = pak.Resources[i].Size;
                        resources[_internalIter].CompressedSize = pak.Resources[i].CompressedSize;
                        _internalIter++;
                    }
                }
                return resources;
            }
        }

        /// <summary>
        ///		Constructs a new empty Pakfile.
        /// </summary>
        public Pakfile()
        {
            // Runs for every instance, including those built by Create, which chains here through
            // this() before setting up the empty pak.
            PakHelper.CreateCodeTable();
        }

        /// <summary>
        ///		Creates a new Pakfile from an existing filename. Used by the Create() method only.
        /// </summary>
        /// <param name="Filename">Path to Pak</param>
        internal Pakfile(string Filename)
            : this()
        {
            // A new pak has a target filename but no file yet; Changed starts true so the unsaved
            // pak is reported as modified.
            sFilename = Filename;
            pak = new PakInfo();
            // Data of a pak made this way is compressed when Save writes it.
            pak.IsCompressed = true;
            pak.Resources = new ResourceInfo[0];
            // 5 is the header length, one byte for the compression flag plus four for this offset,
            // so an empty pak's footer starts right after the header.
            pak.FooterOffset = 5;
            bChanged = true;
        }

        /// <summary>
        ///		Creates a new Pakfile
        /// </summary>
        /// <param name="Filename">Path to Pak</param>
        public static Pakfile Create(string Filename)
        {
            // Only builds the in-memory pak; nothing is written to Filename until Save, which then
            // creates the file.
            return new Pakfile(Filename);
        }

        /// <summary>
        ///    Loads a *.pak file and mirrors the contents of it.
        ///    The mirrored pak is going to be manipulated and not the pak itself.
        /// </summary>
        /// <param name="Filename">*.pak file to be loaded</param>
        public void Open(string Filename)
        {
            // The filename is recorded before the open attempt, so it changes even when opening
            // fails.
            sFilename = Filename;
            FileStream fStream;
            try
            {
                // Opened for exclusive read-write access, a lock that lasts only until the reader
                // is closed at the end of Open. Any failure here is rethrown as PakException with
                // the original exception inside.
                fStream = File.Open(Filename, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (Exception e)
            {
                throw new PakException("Error while opening pakfile.", e);
            }

            // using binary reader from here
            BinaryReader bReader = new BinaryReader(fStream);
            pak = new PakInfo();
            // Header layout: a one-byte flag read by ReadBoolean, then the four-byte footer
            // offset.
            pak.IsCompressed = bReader.ReadBoolean();
            pak.FooterOffset = bReader.ReadInt32();

            // Only the footer is loaded; entry data stays in the file and is read on demand by
            // Save and ExtractResource.
            fStream.Seek(pak.FooterOffset, SeekOrigin.Begin);
            // Footer layout is a count followed, per entry, by name length, name bytes, offset,
            // size and compressed size, the same order Save writes.
            int resourceCount = bReader.ReadInt32();
            pak.Resources = new ResourceInfo[resourceCount];
            for (int i = 0; i < pak.Resources.Length; i++)
            {
                pak.Resources[i] = new ResourceInfo();
                pak.Resources[i].NameLength = bReader.ReadInt32();
                pak.Resources[i].Name = bReader.ReadBytes(pak.Resources[i].NameLength);
                // The name bytes are decoded with the entry's position i, so the same name is
                // stored differently at different positions.
                pak.Resources[i].DecryptedName = PakHelper.ResourceNameToString(pak.Resources[i].Name, i);
                pak.Resources[i].Offset = bReader.ReadInt32();
                pak.Resources[i].Size = bReader.ReadInt32();
                pak.Resources[i].CompressedSize = bReader.ReadInt32();
            }
            // Closing the reader also closes the file stream and releases the exclusive lock.
            bReader.Close();
            // Nothing is flagged deleted yet, so this keeps every entry but re-encodes each name
            // at its own index, clears local sources and sets OriginalIndex to the position.
            ResetResourceStates();
        }

        /// <summary>
        ///		Updates pak file to be the same as pak object.
        /// </summary>
        public void Save()
        {
            if (pak == null)
            {
                throw new PakException("Pak is null!");
            }
            string tmpFilename;
            int deleted = 0;

            // The new pak is built in a uniquely named file in the temp folder, and the original
            // stays in place until all data is copied, because unchanged entries are read from it
            // during the loop.
            tmpFilename = Path.GetTempPath() + Guid.NewGuid().ToString() + ".tmp";
            if (File.Exists(tmpFilename))
            {
                File.Delete(tmpFilename);
            }

            byte[] readBuffer;
            int length;
            FileStream outFileStream = File.Create(tmpFilename);
            BinaryWriter bWriter = new BinaryWriter(outFileStream);
            bWriter.Write(pak.IsCompressed);
            // The old footer offset is written only as a four-byte placeholder, overwritten once
            // the total data length is known.
            bWriter.Write(pak.FooterOffset);

            // First pass writes the data blocks in array order, skipping deleted entries and
            // counting them for the footer's entry count.
            for (int i = 0; i < pak.Resources.Length; i++)
            {
                // if res is pending deletion we don't write it
                if (pak.Resources[i].Deleted)
                {
                    deleted++;
                    continue;
                }

                if (pak.Resources[i].FromLocal)
                {
                    // Replaced or added entry: the whole local file is read, Size becomes its
                    // length, and CompressedSize is set by PakHelper.CompressData through ref when
                    // compressing, or equals Size otherwise.
                    FileStream resFileStream = File.OpenRead(pak.Resources[i].LocalSource);
                    readBuffer = new byte[resFileStream.Length];
                    resFileStream.Read(readBuffer, 0, readBuffer.Length);
                    resFileStream.Close();
                    pak.Resources[i].Size = readBuffer.Length;
                    if (pak.IsCompressed)
                    {
                        readBuffer = PakHelper.CompressData(readBuffer, ref pak.Resources[i].CompressedSize);
                    }
                    else
                    {
                        pak.Resources[i].CompressedSize = readBuffer.Length;
                    }
                }
                else
                {
                    // Unchanged entries are copied byte for byte from the current pak without
                    // recompressing, reading CompressedSize bytes if the pak is compressed and
                    // Size bytes otherwise.
                    FileStream resFileStream = File.OpenRead(sFilename);
                    resFileStream.Seek(pak.Resources[i].Offset, SeekOrigin.Begin);
                    if (pak.IsCompressed)
                    {
                        length = pak.Resources[i].CompressedSize;
                    }
                    else
                    {
                        length = pak.Resources[i].Size;
                    }
                    readBuffer = new byte[length];
                    resFileStream.Read(readBuffer, 0, readBuffer.Length);
                    resFileStream.Close();
                }
                // Offset is replaced only after its old value was used for the read above; the new
                // value is where the block starts in the temp file. With the 5-byte header and
                // blocks of 100 and 40 bytes, offsets become 5 and 105 and the footer lands at
                // 145.
                pak.Resources[i].Offset = (int)outFileStream.Position;
                bWriter.Write(readBuffer);
            } // end for each resource

            // write footerOffset in header
            pak.FooterOffset = (int)outFileStream.Position;
            // Seeking to offset 1, which is sizeof(bool), skips the compression flag and
            // overwrites the placeholder with the real footer offset.
            bWriter.Seek(sizeof (bool), SeekOrigin.Begin);
            bWriter.Write(pak.FooterOffset);

            // The footer is appended right after the last data block; its count leaves out the
            // deleted entries.
            bWriter.Seek(pak.FooterOffset, SeekOrigin.Begin);
            bWriter.Write(pak.Resources.Length - deleted);
            int rewrittenResources = 0;
            for (int i = 0; i < pak.Resources.Length; i++)
            {
                // if we have deleted, don't write the res to the new pak
                if (pak.Resources[i].Deleted)
                {
                    continue;
                }

                // else write to new pak file
                bWriter.Write(pak.Resources[i].NameLength);
                // rewrittenResources is the entry's position among survivors, the index Open will
                // decode it with, not i, which still counts deleted entries.
                pak.Resources[i].Name = PakHelper.StringToResourceName(pak.Resources[i].DecryptedName, rewrittenResources);
                bWriter.Write(pak.Resources[i].Name);
                bWriter.Write(pak.Resources[i].Offset);
                bWriter.Write(pak.Resources[i].Size);
                bWriter.Write(pak.Resources[i].CompressedSize);
                rewrittenResources++;
            }
            bWriter.Flush();
            bWriter.Close();
            // The original is deleted only after the temp file is fully written and closed. For a
            // pak from Create with no file yet, File.Delete does not throw when the file itself is
            // missing.
            File.Delete(sFilename);
            File.Move(tmpFilename, sFilename);
            // After the swap, deleted entries are dropped and local sources cleared, so every
            // entry now points at data inside the new pak at the offsets just written.
            ResetResourceStates();
            bChanged = false;
        }

        /// <summary>
        /// Validates both arrays once, then renames pair by pair in order. A name not present is
        /// ignored, and a later pair can match a name produced by an earlier one: renaming
        /// ["a","b"] to ["b","c"] turns a into b and then every b into c.
        /// </summary>
        public void RenameResources(string[] ResourceNames, string[] NewNames)
        {
            if (pak == null)
            {
                throw new PakException("Pak is null!", new NullReferenceException());
            }
            if (ResourceNames == null)
            {
                throw new PakException("ResourceNames can't be null", new ArgumentNullException("ResourceNames"));
            }
            if (NewNames == null)
            {
                throw new PakException("NewNames can't be null", new ArgumentNullException("NewNames"));
            }
            if (ResourceNames.Length != NewNames.Length)
            {
                throw new PakException("Number of ResourceNames must match number of NewNames", new ArgumentException());
            }

            for (int i = 0; i < ResourceNames.Length; i++)
            {
                RenameResource(ResourceNames[i], NewNames[i]);
            }
        }

        /// <summary>
        /// Each index is checked by RenameResource(int), so a bad index throws after the earlier
        /// pairs have already been applied.
        /// </summary>
        public void RenameResources(int[] ResourceIndices, string[] NewNames)
        {
            if (pak == null)
            {
                throw new PakException("Pak is null!", new NullReferenceException());
            }
            if (ResourceIndices == null)
            {
                throw new PakException("ResourceNames can't be null", new ArgumentNullException("ResourceIndices"));
            }
            if (NewNames == null)
            {
                throw new PakException("NewNames can't be null", new ArgumentNullException("NewNames"));
            }
            if (ResourceIndices.Length != NewNames.Length)
            {
                throw new PakException("Number of ResourceIndices must match number of NewNames", new ArgumentException());
            }
            for (int i = 0; i < ResourceIndices.Length; i++)
            {
                RenameResource(ResourceIndices[i], NewNames[i]);
            }
        }

        /// <summary>
        /// Renames every entry whose current name matches, including entries pending deletion. An
        /// unmatched name changes nothing and leaves Changed as it was.
        /// </summary>
        public void RenameResource(string ResourceName, string NewName)
        {
            if (pak == null)
            {
                throw new PakException("Pak is null!", new NullReferenceException());
            }
            if (ResourceName == null)
            {
                throw new PakException("ResourceName can't be null", new ArgumentNullException("ResourceName"));
            }
            if (NewName == null)
            {
                throw new PakException("NewName can't be null", new ArgumentNullException("NewName"));
            }
            if (NewName == String.Empty || ResourceName == String.Empty)
            {
                throw new PakException("Empty resource names are not allowed", new ArgumentException());
            }
            for (int i = 0; i < pak.Resources.Length; i++)
            {
                if (pak.Resources[i].DecryptedName == ResourceName)
                {
                    RenameResource(i, NewName);
                }
            }
        }

        /// <summary>
        /// Changes only the in-memory entry. The name is encoded with the current array index,
        /// which can differ from the final position when deletions are pending; Save encodes it
        /// again for its position among survivors.
        /// </summary>
        public void RenameResource(int ResourceIndex, string NewName)
        {
            if (pak == null)
            {
                throw new PakException("Pak is null!", new NullReferenceException());
            }
            if (NewName == null)
            {
                throw new PakException("NewName can't be null", new ArgumentNullException("NewName"));
            }
            if (NewName == String.Empty)
            {
                throw new PakException("Empty resource names are not allowed", new ArgumentException());
            }
            if (ResourceIndex < 0 || ResourceIndex > pak.Resources.Length - 1)
            {
                throw new PakException("ResourceIndex is out of possible range.", new ArgumentException());
            }
            pak.Resources[ResourceIndex].DecryptedName = NewName;
            pak.Resources[ResourceIndex].Name = PakHelper.StringToResourceName(NewName, ResourceIndex);
            // The character count of the new name, written to the footer by Save as the stored
            // name length.
            pak.Resources[ResourceIndex].NameLength = NewName.Length;
            bChanged = true;
        }

        /// <summary>
        /// Validates the arrays once, then replaces pair by pair; names that match nothing are
        /// ignored.
        /// </summary>
        public void ReplaceResources(string[] ResourceNames, string[] NewFilenames)
        {
            if (pak == null)
            {
                throw new PakException("Pak is null!", new NullReferenceException());
            }
            if (ResourceNames == null)
            {
                throw new PakException("ResourceNames can't be null", new ArgumentNullException("ResourceNames"));
            }
            if (NewFilenames == null)
            {
                throw new PakException("NewFilenames can't be null", new ArgumentNullException("NewFilenames"));
            }
            if (ResourceNames.Length != NewFilenames.Length)
            {
                throw new PakException("Number of ResourceNames must match number of NewFilenames", new ArgumentException());
            }
            for (int i = 0; i < ResourceNames.Length; i++)
            {
                ReplaceResource(ResourceNames[i], NewFilenames[i]);
            }
        }

        /// <summary>
        /// Each index is range-checked by ReplaceResource(int), so a bad index throws after the
        /// earlier pairs were applied.
        /// </summary>
        public void ReplaceResources(int[] ResourceIndices, string[] NewFilenames)
        {
            if (pak == null)
            {
                throw new PakException("Pak is null!", new NullReferenceException());
            }
            if (ResourceIndices == null)
            {
                throw new PakException("ResourceIndices can't be null", new ArgumentNullException("ResourceIndices"));
            }
            if (NewFilenames == null)
            {
                throw new PakException("NewFilenames can't be null", new ArgumentNullException("NewFilenames"));
            }
            if (ResourceIndices.Length != NewFilenames.Length)
            {
                throw new PakException("Number of ResourceIndices must match number of NewFilenames", new ArgumentException());
            }
            for (int i = 0; i < ResourceIndices.Length; i++)
            {
                ReplaceResource(ResourceIndices[i], NewFilenames[i]);
            }
        }

        /// <summary>
        /// Every entry with a matching name, deleted or not, is pointed at the same source file.
        /// </summary>
        public void ReplaceResource(string ResourceName, string NewFilename)
        {
            if (pak == null)
            {
                throw new PakException("Pak is null!", new NullReferenceException());
            }
            if (ResourceName == null)
            {
                throw new PakException("ResourceName can't be null", new ArgumentNullException("ResourceName"));
            }
            if (NewFilename == null)
            {
                throw new PakException("NewFilename can't be null", new ArgumentNullException("NewFilename"));
            }
            if (ResourceName == String.Empty || NewFilename == String.Empty)
            {
                throw new PakException("Empty resource names not allowed", new ArgumentException());
            }
            for (int i = 0; i < pak.Resources.Length; i++)
            {
                if (pak.Resources[i].DecryptedName == ResourceName)
                {
                    ReplaceResource(i, NewFilename);
                }
            }
        }

        /// <summary>
        /// Only records the path. The file is not opened or checked here, so it must still exist
        /// when Save or ExtractResource runs. Size and CompressedSize keep their old values until
        /// Save measures the file.
        /// </summary>
        public void ReplaceResource(int ResourceIndex, string NewFilename)
        {
            if (pak == null)
            {
                throw new PakException("Pak is null!", new NullReferenceException());
            }
            if (ResourceIndex < 0 || ResourceIndex > pak.Resources.Length - 1)
            {
                throw new PakException("ResourceIndex out of possible range", new ArgumentException());
            }
            if (NewFilename == null)
            {
                throw new PakException("NewFilename can't be null", new ArgumentNullException("NewFilename"));
            }
            if (NewFilename == String.Empty)
            {
                throw new PakException("Empty resource names not allowed", new ArgumentException());
            }
            pak.Resources[ResourceIndex].LocalSource = NewFilename;
            pak.Resources[ResourceIndex].FromLocal = true;
            bChanged = true;
        }

        /// <summary>
        /// Appends at the end through AddResource(string, int). The stored name is the path with
        /// backslashes turned into forward slashes, so "maps\\level1.lvl" is stored as
        /// "maps/level1.lvl".
        /// </summary>
        public void AddResource(string ResourceFilename)
        {
            if (pak == null)
            {
                throw new PakException("Pak is null!", new NullReferenceException());
            }
            if (ResourceFilename == null)
            {
                throw new PakException("ResourceFilename can't be null", new ArgumentNullException("ResourceFilename"));
            }
            if (ResourceFilename == String.Empty)
            {
                throw new PakException("ResourceFilename can't be empty", new ArgumentException());
            }
            AddResource(ResourceFilename, pak.Resources.Length);
        }

        /// <summary>
        /// Appends each file in turn; the end index is read again before each insert, so the files
        /// land in the given order.
        /// </summary>
        public void AddResources(string[] ResourceFilenames)
        {
            if (pak == null)
            {
                throw new PakException("Pak is null!", new NullReferenceException());
            }
            if (ResourceFilenames == null)
            {
                throw new PakException("ResourceFilenames can't be null", new ArgumentNullException("ResourceFilenames"));
            }
            for (int i = 0; i < ResourceFilenames.Length; i++)
            {
                AddResource(ResourceFilenames[i], pak.Resources.Length);
            }
        }

        /// <summary>
        /// Appends the file under an explicit name instead of one derived from its path.
        /// </summary>
        public void AddResource(string ResourceFilename, string ResourceName)
        {
            if (pak == null)
            {
                throw new PakException("Pak is null!", new NullReferenceException());
            }
            if (ResourceFilename == null)
            {
                throw new PakException("ResourceFilename can't be null", new ArgumentNullException("ResourceFilename"));
            }
            if (ResourceFilename == String.Empty)
            {
                throw new PakException("ResourceFilename can't be empty", new ArgumentException());
            }
            if (ResourceName == null)
            {
                throw new PakException("ResourceName can't be null", new ArgumentNullException("ResourceName"));
            }
            if (ResourceName == String.Empty)
            {
                throw new PakException("ResourceName can't be empty", new ArgumentException());
            }
            AddResource(ResourceFilename, ResourceName, pak.Resources.Length);
        }

        /// <summary>
        /// Appends each file and name pair in turn at the end of the list.
        /// </summary>
        public void AddResources(string[] ResourceFilenames, string[] ResourceNames)
        {
            if (pak == null)
            {
                throw new PakException("Pak is null!", new NullReferenceException());
            }
            if (ResourceFilenames == null)
            {
                throw new PakException("ResourceFilenames can't be null", new ArgumentNullException("ResourceFilenames"));
            }
            if (ResourceNames == null)
            {
                throw new PakException("ResourceNames can't be null", new ArgumentNullException("ResourceNames"));
            }
            if (ResourceFilenames.Length != ResourceNames.Length)
            {
                throw new PakException("Number of ResourceNames doesn't match number of ResourceFilenames", new ArgumentException());
            }
            for (int i = 0; i < ResourceFilenames.Length; i++)
            {
                AddResource(ResourceFilenames[i], ResourceNames[i], pak.Resources.Length);
            }
        }

        /// <summary>
        /// Index may equal the current count, which appends; otherwise the new entry goes before
        /// the one now at Index, and everything from there moves up by one.
        /// </summary>
        public void AddResource(string ResourceFilename, int Index)
        {
            if (pak == null)
            {
                throw new PakException("Pak is null!", new NullReferenceException());
            }
            if (ResourceFilename == null)
            {
                throw new PakException("ResourceFilename can't be null", new ArgumentNullException("ResourceFilename"));
            }
            if (ResourceFilename == String.Empty)
            {
                throw new PakException("ResourceFilename can't be empty", new ArgumentException());
            }
            if (Index < 0 || Index > pak.Resources.Length)
            {
                throw new PakException("Index out of possible range", new ArgumentException());
            }
            AddResource(ResourceFilename, ResourceFilename.Replace("\\", "/"), Index);
        }

        /// <summary>
        /// Inserts the files as a consecutive run starting at Index. Each insert lengthens the
        /// array by one, so Index + i stays in range: Index 2 with three files gives positions 2, 3
        /// and 4, and the entry that was at 2 ends up at 5.
        /// </summary>
        public void AddResources(string[] ResourceFilenames, int Index)
        {
            if (pak == null)
            {
                throw new PakException("Pak is null!", new NullReferenceException());
            }
            if (ResourceFilenames == null)
            {
                throw new PakException("ResourceFilenames can't be null", new ArgumentNullException("ResourceFilenames"));
            }
            if (Index < 0 || Index > pak.Resources.Length)
            {
                throw new PakException("Index out of possible range", new ArgumentException());
            }
            for (int i = 0; i < ResourceFilenames.Length; i++)
            {
                AddResource(ResourceFilenames[i], ResourceFilenames[i].Replace("\\", "/"), Index + i);
            }
        }

        /// <summary>
        /// Indices are applied one at a time against the array as it stands after earlier inserts,
        /// so each index counts positions including files inserted before it.
        /// </summary>
        public void AddResources(string[] ResourceFilenames, int[] Indices)
        {
            if (pak == null)
            {
                throw new PakException("Pak is null!", new NullReferenceException());
            }
            if (ResourceFilenames == null)
            {
                throw new PakException("ResourceFilenames can't be null", new ArgumentNullException("ResourceFilenames"));
            }
            if (Indices == null)
            {
                throw new PakException("Indices can't be null", new ArgumentNullException("Indices"));
            }
            if (Indices.Length != ResourceFilenames.Length)
            {
                throw new PakException("Number of Indices doesn't match number of ResourceFilenames", new ArgumentException());
            }
            for (int i = 0; i < ResourceFilenames.Length; i++)
            {
                AddResource(ResourceFilenames[i], ResourceFilenames[i].Replace("\\", "/"), Indices[i]);
            }
        }

        /// <summary>
        /// Inserts the files under the given names as a consecutive run from Index, as in the
        /// overload without names.
        /// </summary>
        public void AddResources(string[] ResourceFilenames, string[] ResourceNames, int Index)
        {
            if (pak == null)
            {
                throw new PakException("Pak is null!", new NullReferenceException());
            }
            if (ResourceFilenames == null)
            {
                throw new PakException("ResourceFilenames can't be null", new ArgumentNullException("ResourceFilenames"));
            }
            if (ResourceNames == null)
            {
                throw new PakException("ResourceNames can't be null", new ArgumentNullException("ResourceNames"));
            }
            if (ResourceNames.Length != ResourceFilenames.Length)
            {
                throw new PakException("Number of ResourceNames doesn't match number of ResourceFilenames", new ArgumentException());
            }
            if (Index < 0 || Index > pak.Resources.Length)
            {
                throw new PakException("Index out of possible range", new ArgumentException());
            }
            for (int i = 0; i < ResourceFilenames.Length; i++)
            {
                AddResource(ResourceFilenames[i], ResourceNames[i], Index + i);
            }
        }

        /// <summary>
        /// Each file, name and index triple is applied in order against the growing array, so later
        /// indices see the earlier inserts.
        /// </summary>
        public void AddResources(string[] ResourceFilenames, string[] ResourceNames, int[] Indices)
        {
            if (pak == null)
            {
                throw new PakException("Pak is null!", new NullReferenceException());
            }
            if (ResourceFilenames == null)
            {
                throw new PakException("ResourceFilenames can't be null", new ArgumentNullException("ResourceFilenames"));
            }
            if (ResourceNames == null)
            {
                throw new PakException("ResourceNames can't be null", new ArgumentNullException("ResourceNames"));
            }
            if (Indices.Length != ResourceFilenames.Length)
            {
                throw new PakException("Number of Indices doesn't match number of ResourceFilenames",
                                       new ArgumentException());
            }
            if (Indices.Length != ResourceNames.Length)
            {
                throw new PakException("Number of Indices doesn't match number of ResourceNames", new ArgumentException());
            }
            for (int i = 0; i < ResourceFilenames.Length; i++)
            {
                AddResource(ResourceFilenames[i], ResourceNames[i], Indices[i]);
            }
        }

        /// <summary>
        /// Core insertion that every AddResource and AddResources call ends in. It rejects Index
        /// beyond the current count, and empty filenames or names.
        /// </summary>
        public void AddResource(string ResourceFilename, string ResourceName, int Index)
        {
            if (pak == null)
            {
                throw new PakException("Pak is null!", new NullReferenceException());
            }
            if (ResourceFilename == null)
            {
                throw new PakException("ResourceFilename can't be null", new ArgumentNullException("ResourceFilename"));
            }
            if (ResourceName == null)
            {
                throw new PakException("ResourceName can't be null", new ArgumentNullException("ResourceName"));
            }
            if (Index < 0 || Index > pak.Resources.Length)
            {
                throw new PakException("Index out of possible range", new ArgumentException());
            }
            if (ResourceFilename == String.Empty)
            {
                throw new PakException("Index out of possible range", new ArgumentException());
            }
            if (ResourceName == String.Empty)
            {
                throw new PakException("Index out of possible range", new ArgumentException());
            }

            // Builds a copy one slot longer. iterX walks the old array while i walks the new one,
            // so entries before Index keep their place and the rest move up by one: [A, B, C] with
            // Index 1 becomes [A, new, B, C].
            ResourceInfo[] tempResources = new ResourceInfo[pak.Resources.Length + 1];
            int iterX = 0;
            for (int i = 0; i < tempResources.Length; i++)
            {
                if (i == Index)
                {
                    tempResources[i] = new ResourceInfo();
                    tempResources[i].LocalSource = ResourceFilename;
                    tempResources[i].FromLocal = true;
                    // The new entry has no offset or sizes yet; Save reads LocalSource and fills
                    // them in.
                    tempResources[i].Name = PakHelper.StringToResourceName(ResourceName, i);
                    tempResources[i].DecryptedName = ResourceName;
                    tempResources[i].NameLength = ResourceName.Length;
                    tempResources[i].OriginalIndex = i;
                }
                else
                {
                    tempResources[i] = pak.Resources[iterX];
                    // The encoded name depends on position, so each carried-over entry's name is
                    // encoded again for its new index i, and OriginalIndex is set to i as well.
                    pak.Resources[iterX].Name = PakHelper.StringToResourceName(pak.Resources[iterX].DecryptedName, i);
                    pak.Resources[iterX].OriginalIndex = i;
                    iterX++;
                }
            }
            // The longer array replaces the old one; any index a caller held for an entry at or
            // after Index now points one place earlier than that entry.
            pak.Resources = tempResources;
            bChanged = true;
        }

        /// <summary>
        /// Deletes each name in turn; names that match nothing are ignored.
        /// </summary>
        public void DeleteResources(string[] ResourceNames)
        {
            if (pak == null)
            {
                throw new PakException("Pak is null!", new NullReferenceException());
            }
            if (ResourceNames == null)
            {
                throw new PakException("ResourceNames can't be null", new ArgumentNullException("ResourceNames"));
            }
            for (int i = 0; i < ResourceNames.Length; i++)
            {
                DeleteResource(ResourceNames[i]);
            }
        }

        /// <summary>
        /// Deleting only sets a flag, so the indices stay valid across the whole batch. Entries are
        /// not removed until Save.
        /// </summary>
        public void DeleteResources(int[] ResourceIndices)
        {
            if (pak == null)
            {
                throw new PakException("Pak is null!", new NullReferenceException());
            }
            if (ResourceIndices == null)
            {
                throw new PakException("ResourceIndices can't be null", new ArgumentNullException("ResourceIndices"));
            }
            for (int i = 0; i < ResourceIndices.Length; i++)
            {
                DeleteResource(ResourceIndices[i]);
            }
        }

        /// <summary>
        /// Flags every entry with that name; an unmatched name changes nothing and leaves Changed
        /// as it was.
        /// </summary>
        public void DeleteResource(string ResourceName)
        {
            if (pak == null)
            {
                throw new PakException("Pak is null!", new NullReferenceException());
            }
            if (ResourceName == null)
            {
                throw new PakException("ResourceName can't be null", new ArgumentNullException("ResourceName"));
            }
            if (ResourceName == String.Empty)
            {
                throw new PakException("ResourceName can't be empty", new ArgumentException());
            }
            for (int i = 0; i < pak.Resources.Length; i++)
            {
                if (pak.Resources[i].DecryptedName == ResourceName)
                {
                    DeleteResource(i);
                }
            }
        }

        /// <summary>
        /// The entry stays in the array, still reachable by index and by name, until Save writes
        /// the pak without it and removes it from the list.
        /// </summary>
        public void DeleteResource(int ResourceIndex)
        {
            if (pak == null)
            {
                throw new PakException("Pak is null!", new NullReferenceException());
            }
            if (ResourceIndex < 0 || ResourceIndex > pak.Resources.Length - 1)
            {
                throw new PakException("ResourceIndex out of possible range", new ArgumentException());
            }
            pak.Resources[ResourceIndex].Deleted = true;
            bChanged = true;
        }

        /// <summary>
        /// Extracts pair by pair, each name to its own destination file.
        /// </summary>
        public void ExtractResources(string[] ResourceNames, string[] Filenames)
        {
            if (pak == null)
            {
                throw new PakException("Pak is null!", new NullReferenceException());
            }
            if (ResourceNames == null)
            {
                throw new PakException("ResourceNames can't be null", new ArgumentNullException("ResourceNames"));
            }
            if (Filenames == null)
            {
                throw new PakException("Filenames can't be null", new ArgumentNullException("Filenames"));
            }
            if (ResourceNames.Length != Filenames.Length)
            {
                throw new PakException("Number of ResourceNames doesn't match number of Filenames", new ArgumentException());
            }
            for (int i = 0; i < ResourceNames.Length; i++)
            {
                ExtractResource(ResourceNames[i], Filenames[i]);
            }
        }

        /// <summary>
        /// Each destination is TargetPath combined with the name as returned by
        /// PakHelper.CleanupFilename; missing parent folders are created by ExtractResource.
        /// </summary>
        public void ExtractResources(string[] ResourceNames, string TargetPath)
        {
            if (pak == null)
            {
                throw new PakException("Pak is null!", new NullReferenceException());
            }
            if (ResourceNames == null)
            {
                throw new PakException("ResourceNames can't be null", new ArgumentNullException("ResourceNames"));
            }
            if (TargetPath == null)
            {
                throw new PakException("TargetPath can't be null", new ArgumentNullException("TargetPath"));
            }
            if (TargetPath == String.Empty)
            {
                throw new PakException("Empty TargetPath not allowed", new ArgumentException());
            }
            for (int i = 0; i < ResourceNames.Length; i++)
            {
                String name = PakHelper.CleanupFilename(ResourceNames[i]);
                string path = Path.Combine(TargetPath, name);
                ExtractResource(ResourceNames[i], path);
            }
        }

        /// <summary>
        /// Same as the name-based version, but reads each name from the entry at the given internal
        /// index, deleted entries included.
        /// </summary>
        public void ExtractResources(int[] ResourceIndices, string TargetPath)
        {
            if (pak == null)
            {
                throw new PakException("Pak is null!", new NullReferenceException());
            }
            if (ResourceIndices == null)
            {
                throw new PakException("ResourceIndices can't be null", new ArgumentNullException("ResourceIndices"));
            }
            if (TargetPath == null)
            {
                throw new PakException("TargetPath can't be null", new ArgumentNullException("TargetPath"));
            }
            if (TargetPath == String.Empty)
            {
                throw new PakException("Empty TargetPath not allowed", new ArgumentException());
            }
            for (int i = 0; i < ResourceIndices.Length; i++)
            {
                String name = PakHelper.CleanupFilename(pak.Resources[ResourceIndices[i]].DecryptedName);
                string path = Path.Combine(TargetPath, name);
                ExtractResource(ResourceIndices[i], path);
            }
        }

        /// <summary>
        /// Extracts pair by pair, each index to its own destination file; the range is checked per
        /// index by ExtractResource(int).
        /// </summary>
        public void ExtractResources(int[] ResourceIndices, string[] Filenames)
        {
            if (pak == null)
            {
                throw new PakException("Pak is null!", new NullReferenceException());
            }
            if (ResourceIndices == null)
            {
                throw new PakException("ResourceIndices can't be null", new ArgumentNullException("ResourceIndices"));
            }
            if (Filenames == null)
            {
                throw new PakException("Filenames can't be null", new ArgumentNullException("Filenames"));
            }
            if (ResourceIndices.Length != Filenames.Length)
            {
                throw new PakException("Number of ResourceIndices doesn't match number of Filenames",
                                       new ArgumentException());
            }
            for (int i = 0; i < ResourceIndices.Length; i++)
            {
                ExtractResource(ResourceIndices[i], Filenames[i]);
            }
        }

        /// <summary>
        /// A name ending in a slash makes this return before searching, so directory entries are
        /// created only through the index overload.
        /// </summary>
        public void ExtractResource(string ResourceName, string DestinationFile)
        {
            if (pak == null)
            {
                throw new PakException("Pak is null!", new NullReferenceException());
            }
            if (ResourceName == null)
            {
                throw new PakException("ResourceName can't be null", new ArgumentNullException("ResourceName"));
            }
            if (DestinationFile == null)
            {
                throw new PakException("DestinationFile can't be null", new ArgumentNullException("DestinationFile"));
            }
            if (ResourceName == String.Empty)
            {
                throw new PakException("Empty ResourceName not allowed", new ArgumentException());
            }
            if (DestinationFile == String.Empty)
            {
                throw new PakException("Empty DestinationFile not allowed", new ArgumentException());
            }
            // Resources describing a directory are skipped.
            if (ResourceName.EndsWith("\\") || ResourceName.EndsWith("/"))
            {
                return;
            }
            // Every entry with the name is extracted to the same destination, so with duplicates
            // the last match's data is what remains, and OnExtraction fires once per match.
            for (int i = 0; i < pak.Resources.Length; i++)
            {
                if (pak.Resources[i].DecryptedName == ResourceName)
                {
                    ExtractResource(i, DestinationFile);
                }
            }
        }

        /// <summary>
        /// Writes one entry to DestinationFile in one of four ways: a directory entry creates a
        /// folder, a FromLocal entry copies its source, stored data is read from the pak, and an
        /// entry with no stored data gives an empty file.
        /// </summary>
        public void ExtractResource(int ResourceIndex, string DestinationFile)
        {
            if (pak == null)
            {
                throw new PakException("Pak is null!", new NullReferenceException());
            }
            if (DestinationFile == null)
            {
                throw new PakException("ResourceName can't be null", new ArgumentNullException("ResourceName"));
            }
            if (DestinationFile == String.Empty)
            {
                throw new PakException("Empty DestinationFile not allowed", new ArgumentException());
            }
            if (ResourceIndex < 0 || ResourceIndex > pak.Resources.Length - 1)
            {
                throw new PakException("ResouceIndex out of possible range", new ArgumentException());
            }
            // If resource describes a directory then it is created at the destination.
            string resource = pak.Resources[ResourceIndex].DecryptedName;
            // A trailing slash or backslash marks a directory entry; DestinationFile itself
            // becomes the folder, and no data is read.
            if (resource.EndsWith("\\") || resource.EndsWith("/"))
            {
                if (!Directory.Exists(DestinationFile))
                {
                    Directory.CreateDirectory(DestinationFile);
                }
            }
            else if (pak.Resources[ResourceIndex].FromLocal)
            {
                // FromLocal entries are copied from their source file, so replaced or added data
                // can be extracted before Save. An existing destination is deleted first, because
                // File.Copy with two arguments does not overwrite.
                string directory = Path.GetDirectoryName(Path.GetFullPath(DestinationFile));
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                else
                {
                    if (File.Exists(DestinationFile))
                    {
                        File.Delete(DestinationFile);
                    }
                }
                File.Copy(pak.Resources[ResourceIndex].LocalSource, DestinationFile);
            }
            else
            {
                // A positive CompressedSize means there is stored data; zero or less gives an
                // empty file.
                if (pak.Resources[ResourceIndex].CompressedSize > 0)
                {
                    // we need to extract from pak handle (sFilename)
                    byte[] readBuffer;
                    FileStream fStream = File.OpenRead(sFilename);
                    BinaryReader bReader = new BinaryReader(fStream);
                    fStream.Seek(pak.Resources[ResourceIndex].Offset, SeekOrigin.Begin);
                    // Always reads CompressedSize bytes from the entry's offset in the pak on
                    // disk. If the pak is compressed, PakHelper.UncompressData then expands them
                    // to Size bytes.
                    readBuffer = bReader.ReadBytes(pak.Resources[ResourceIndex].CompressedSize);
                    bReader.Close();
                    if (pak.IsCompressed)
                    {
                        readBuffer = PakHelper.UncompressData(readBuffer, pak.Resources[ResourceIndex].Size);
                    }
                    // Missing parent folders are created; if the folder already exists, an old
                    // file at the destination is removed before the new one is written.
                    string directory = Path.GetDirectoryName(Path.GetFullPath(DestinationFile));
                    if (!Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }
                    else
                    {
                        if (File.Exists(DestinationFile))
                        {
                            File.Delete(DestinationFile);
                        }
                    }
                    fStream = File.Create(DestinationFile);
                    fStream.Write(readBuffer, 0, readBuffer.Length);
                    fStream.Flush();
                    fStream.Close();
                }
                else
                {
                    // write empty file
                    string directory = Path.GetDirectoryName(Path.GetFullPath(DestinationFile));
                    if (!Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }
                    else
                    {
                        if (File.Exists(DestinationFile))
                        {
                            File.Delete(DestinationFile);
                        }
                    }
                    // File.Create returns an open stream, so it is closed at once, leaving a
                    // zero-length file.
                    File.Create(DestinationFile).Close();
                }
            }
            // Raised after every extraction, directory entries included, with the internal index
            // and current name; nothing is raised when no handler is subscribed.
            if (OnExtraction != null)
            {
                ExtractionEventArgs args = new ExtractionEventArgs();
                args.ResourceIndex = ResourceIndex;
                args.ResourceName = pak.Resources[ResourceIndex].DecryptedName;
                OnExtraction(args);
            }
        }

        /// <summary>
        ///		Removes all resources in pak that are marked as deleted.
        /// </summary>
        private void ResetResourceStates()
        {
            // Compacts the array, sized from DeletedResources before the swap. Survivors keep
            // their order, lose their local source, and get their name encoded again and
            // OriginalIndex set for their new position. Runs after Open and Save, once the file on
            // disk matches the survivors.
            ResourceInfo[] tempArr = new ResourceInfo[pak.Resources.Length - DeletedResources];
            int iter = 0;
            for (int i = 0; i < pak.Resources.Length; i++)
            {
                if (!pak.Resources[i].Deleted)
                {
                    tempArr[iter] = pak.Resources[i];
                    tempArr[iter].FromLocal = false;
                    tempArr[iter].LocalSource = String.Empty;
                    // iter is both the new position and the index given to the encoder, matching
                    // the rewrittenResources value Save used when writing the same entry.
                    tempArr[iter].Name = PakHelper.StringToResourceName(tempArr[iter].DecryptedName, iter);
                    tempArr[iter].OriginalIndex = iter;
                    iter++;
                }
            }
            pak.Resources = tempArr;
        }

        /// <summary>
        ///		Amount of deleted resources in the pak file.
        /// </summary>
        private int DeletedResources
        {
            get
            {
                // Zero when there is no pak or no entry list, so callers can subtract it without
                // checking for that first.
                if (pak == null || pak.Resources == null || pak.Resources.Length == 0)
                {
                    return 0;
                }
                int deleted = 0;
                for (int i = 0; i < pak.Resources.Length; i++)
                {
                    // Counts the entries flagged by DeleteResource; ResourceNames, ResourceFiles
                    // and ResetResourceStates subtract this count from the array length.
                    if (pak.Resources[i].Deleted)
                    {
                        deleted++;
                    }
                }
                return deleted;
            }
        }
    }
}
