using System.Collections.Generic;
using System.IO;

namespace embedconv2 {
  class OutputCode {
    private System.Text.StringBuilder codeC, codeH;
    /// <summary>
    /// The first argument is stored as CodeH and the second as CodeC. The tools pass (sh, sc) in
    /// that order.
    /// </summary>
    public OutputCode(System.Text.StringBuilder codeH, System.Text.StringBuilder codeC){
      this.codeH = codeH;
      this.codeC = codeC;
    }
    public System.Text.StringBuilder CodeC { get { return this.codeC; } }
    public System.Text.StringBuilder CodeH { get { return this.codeH; } }
  }

  /// <summary>
  /// A converter for one file type: HandleFile picks the input files and ProcessFile returns the
  /// generated text.
  /// </summary>
  interface ITool {
    string ToolName();
    bool HandleFile(FileInfo File);
    OutputCode ProcessFile(FileInfo Input, FileInfo OutputC, FileInfo OutputH, List<string> Parameters);
  }
}
