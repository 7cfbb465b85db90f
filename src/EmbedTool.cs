/*
 * Contract for converters: a name, which files they accept, and conversion into C code.
 */
using System.Collections.Generic;
using System.IO;

namespace embedconv2 {
  interface ITool {
    string ToolName();
    bool HandleFile(FileInfo File);
    OutputCode ProcessFile(FileInfo Input, FileInfo OutputC, FileInfo OutputH, List<string> Parameters);
  }
}
