/*
 * Holds the generated C source and header text that a tool returns and Main writes to disk.
 */
using System.Text;

namespace embedconv2
{
    class OutputCode
    {

        public StringBuilder CFile   { get; set; } = new StringBuilder();
        public StringBuilder HFile   { get; set; } = new StringBuilder();

        public OutputCode() { }
        public OutputCode(StringBuilder C, StringBuilder H) { 
            CFile = C;
            HFile = H;
        }

    }
}
