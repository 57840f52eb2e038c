/*
 * Redirects Console.Out to a StringWriter, calls Program.Main and expects exactly one start line.
 * The finally block restores the console writer even if Main throws.
 */
using System;
using System.IO;
using Xunit;

namespace EvreTec.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void MainPrintsStartLine()
        {
            var output = new StringWriter();
            var original = Console.Out;
            Console.SetOut(output);
            try
            {
                Program.Main();
            }
            finally
            {
                Console.SetOut(original);
            }
            Assert.Equal("EvreTec application started." + Environment.NewLine, output.ToString());
        }
    }
}
