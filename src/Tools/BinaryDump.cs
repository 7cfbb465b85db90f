/*
 * Turns any file into a C byte array named after the file or -name. A matching header declares the
 * array and defines its length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace embedconv2.Tools
{
    class BinaryDump : ITool
    {

        /// <summary>
        /// Accepts every file, so when no -tool is given this tool takes any input that the tools
        /// before it in the list decline.
        /// </summary>
        public bool HandleFile(FileInfo File)
        {
            return true;
        }

        public OutputCode ProcessFile(FileInfo Input, FileInfo OutputC, FileInfo OutputH, List<string> Parameters)
        {

            // The name is the file name with its extension removed and lower-cased; "Logo.BIN"
            // gives "logo". Replace strips every occurrence of the extension text, not only the
            // trailing one. A file with no extension keeps its whole name.
            string classname = (Input.Extension == "" ? Input.Name : Input.Name.Replace(Input.Extension, "")).ToLower();

            // Read Parameters
            for (int c = 0; c < Parameters.Count(); c++)
            {

                switch (Parameters[c].ToLower())
                {
                    case "-name":
                        // A later -name overrides an earlier one, and the name is lower-cased like
                        // the default.
                        classname = Parameters[c + 1].ToLower();
                        break;
                }

            }

            // Dots become underscores after any -name as well, so "logo.v2" yields the identifier
            // logo_v2.
            classname = classname.Replace(".", "_");

            byte[] binaryfile = File.ReadAllBytes(Input.FullName);

            StringBuilder codeH = new StringBuilder();
            StringBuilder codeP = new StringBuilder();

            codeH.AppendLine();
            codeH.AppendLine("#pragma once");
            codeH.AppendLine();
            codeH.AppendLine("#include <stddef.h>");
            codeH.AppendLine("#include <stdint.h>");
            codeH.AppendLine();
            codeH.AppendLine("#ifdef __cplusplus");
            codeH.AppendLine("extern \"C\" {");
            codeH.AppendLine("#endif");
            codeH.AppendLine();
            // _len is the number of bytes read from the file.
            codeH.AppendLine("#define " + classname + "_len " + binaryfile.Length.ToString());

            codeH.AppendLine("extern const uint8_t " + classname + "[];");
            codeH.AppendLine();
            codeH.AppendLine("#ifdef __cplusplus");
            codeH.AppendLine("}");
            codeH.AppendLine("#endif");

            codeP.AppendLine();
            // Only the header's file name is included, so the C file expects the header beside it
            // or on the include path.
            codeP.AppendLine("#include \"" + OutputH.Name + "\"");
            codeP.AppendLine();
            codeP.AppendLine("const uint8_t " + classname + "[] = {");

            // Fill Array
            for (int c = 0; c < binaryfile.Length; c++)
            {

                // Values run 16 to a row, and each later row starts with " , " so the separating
                // comma leads the line. For example, 17 bytes give one full row and a second row
                // holding one value. An empty file gives _len 0 and no values between the braces.
                if (c == 0) codeP.Append("   ");
                else
                {
                    if (c % 16 == 0)
                    {
                        codeP.AppendLine();
                        codeP.Append(" , ");
                    } else codeP.Append(", ");
                }

                // Goes through FormatNumber, so -hex switches every byte to the 0x00FF form.
                codeP.Append(Program.FormatNumber(binaryfile[c]));

            }

            // Finish it
            codeP.AppendLine();
            codeP.AppendLine("};");
            codeP.AppendLine();

            return new OutputCode(codeP, codeH);

        }

        public string ToolName()
        {
            return "Binary Dump";
        }


    }

}
