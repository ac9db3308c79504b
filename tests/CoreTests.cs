using System;
using Thorlabs.TELDEVIA.Core;
using Xunit;

namespace Thorlabs.TELDEVIA.Tests
{
    public class CoreTests
    {
        [Fact]
        public void Smoke()
        {
            Assert.Equal(Environment.CurrentDirectory, Environment.CurrentDirectory);
            Console.WriteLine("CWD " + Environment.CurrentDirectory);
            Assert.True(Utilities.GetDiskFreeSpaceEx("/", out var a, out var b, out var c));
            Assert.True(b > 0);
        }
    }
}
