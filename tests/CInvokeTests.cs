/*
 * Drives CInvoke through its string entry points against Basket, loaded from the test assembly's
 * own file, and checks the int code each call returns and the state it leaves behind. The
 * constructor resets the shared state and loads that file under the nick shop, so each test starts
 * with an empty instance table. Find and Create then fetch instances by nick through WorkInstance.
 */
using Shop;
using Xunit;

namespace SSWorkBench.Tests
{
    // CInvoke keeps its state in statics: one class, so the tests run one at a time
    public class CInvokeTests
    {
        /// <summary>
        /// This is the compiled test assembly that contains Basket, so the workbench loads the same
        /// file the tests reference.
        /// </summary>
        private static readonly string Path = typeof(Basket).Assembly.Location;

        public CInvokeTests()
        {
            // Reset must come first, or instances from earlier tests would remain and reused nicks
            // such as b1 would be refused.
            CInvoke.Reset("");
            CInvoke.LoadAssembly("shop^" + Path);
        }

        private static CInstance Find(string nick)
        {
            // WorkInstance is read only after GetInstance succeeds, so the assertion has to
            // precede the read.
            Assert.True(CInvoke.GetInstance(nick));
            return CInvoke.WorkInstance;
        }

        private static Basket Create(string nick, string args)
        {
            // Each constructor argument after the dash is led by a caret, so empty args picks the
            // parameterless constructor.
            Assert.Equal(8, CInvoke.CreateType("shop^" + nick + "^Shop.Basket^-" + args));
            return (Basket)Find(nick).m_instance;
        }

        [Fact]
        public void LoadAssembly_LoadsOncePerNick()
        {
            // A second load under the same nick returns 7 instead of 6. A path that doesn't exist
            // gives 2 and registers no nick.
            Assert.Equal(6, CInvoke.LoadAssembly("load^" + Path));
            Assert.Equal(7, CInvoke.LoadAssembly("load^" + Path));
            Assert.Equal(2, CInvoke.LoadAssembly("missing^" + Path + ".none"));
            Assert.False(CInvoke.GetAssembly("missing"));
        }

        [Fact]
        public void CreateType_PicksConstructor()
        {
            Assert.Equal("none", Create("b1", "").Owner);
            Basket b2 = Create("b2", "^'ann'^5");
            Assert.Equal("ann", b2.Owner);
            Assert.Equal(5, b2.Count);
            // (string, int) fails to convert, so (int, string) is tried; only the first that takes them runs
            Assert.Equal("bob", Create("b4", "^3^'bob'").Owner);
            // Both 7 and 8 convert under (string, int), the first constructor tried, so the owner
            // becomes the text 7 and the count 8.
            Assert.Equal("7", Create("b5", "^7^8").Owner);
            // b1 already exists in this test, so the nick is refused with 9.
            Assert.Equal(9, CInvoke.CreateType("shop^b1^Shop.Basket^-"));
            Assert.Equal(11, CInvoke.CreateType("nobody^b3^Shop.Basket^-"));
            Assert.False(CInvoke.GetInstance("b3"));
            Assert.Equal(3, CInvoke.CreateType("shop^b3^Shop.Missing^-"));
            Assert.False(CInvoke.GetInstance("b3"));
            // the table holds 100: one more fails and leaves the table usable
            for (int i = 0; i < 96; i++)
                CInvoke.CreateType("shop^n" + i + "^Shop.Basket^-");
            // b1, b2, b4 and b5, plus the 96 above, fill all 100 slots.
            Assert.Equal(4, CInvoke.CreateType("shop^b3^Shop.Basket^-"));
            Assert.False(CInvoke.GetInstance("b3"));
        }

        [Fact]
        public void Invoke_ConvertsArguments()
        {
            Basket b1 = Create("b1", "");
            Basket b2 = Create("b2", "^'bob'^4");
            Assert.Equal(10, CInvoke.Invoke("shop^b1^Rename^-^'ann'"));
            Assert.Equal("ann", Find("b1").Result);
            Assert.Equal(10, CInvoke.Invoke("shop^b1^Add^-^3"));
            // Count goes 0, then 3 after Add, then 3 + 1 + 2 + 4 = 10, with the quoted 4 still
            // converted to an int element.
            Assert.Equal(10, CInvoke.Invoke("shop^b1^AddAll^-^1,2,'4'"));
            Assert.Equal(10, b1.Count);
            // A bare word naming a nick passes that instance, here b2 with count 4, so b1 ends at
            // 14 and b2 is emptied.
            Assert.Equal(10, CInvoke.Invoke("shop^b1^Take^-^b2"));
            Assert.Equal(14, Find("b1").Result);
            Assert.Equal(0, b2.Count);
            Assert.Equal(10, CInvoke.Invoke("shop^b2^Take^-^null"));
            Assert.Equal(0, Find("b2").Result);
            // An unknown nick gives 1. An unknown method, missing arguments or a call that throws
            // gives 13, and Result is then null.
            Assert.Equal(1, CInvoke.Invoke("shop^b9^Add^-^3"));
            Assert.Equal(13, CInvoke.Invoke("shop^b1^Colour^-"));
            Assert.Equal(13, CInvoke.Invoke("shop^b1^Add^-"));
            Assert.Equal(13, CInvoke.Invoke("shop^b1^AddAll^-^null"));
            Assert.Null(Find("b1").Result);
        }

        [Fact]
        public void GetProperty_KeepsValue()
        {
            Create("b1", "^'ann'^5");
            Assert.Equal(10, CInvoke.GetProperty("shop^b1^Label"));
            Assert.Equal("ann:5", Find("b1").Result);
            // An unknown property gives 1, the same code as an unknown nick.
            Assert.Equal(1, CInvoke.GetProperty("shop^b1^Colour"));
        }

        [Fact]
        public void SetProperty_ConvertsValue()
        {
            Basket b1 = Create("b1", "");
            Assert.Equal(10, CInvoke.SetProperty("shop^b1^Count^-^7"));
            Assert.Equal(7, b1.Count);
            // Label has only a getter, so setting it returns 1.
            Assert.Equal(1, CInvoke.SetProperty("shop^b1^Label^-^'x'"));
        }

        [Fact]
        public void Delete_RemovesOneAndReset_RemovesAll()
        {
            Create("b1", "");
            Create("b2", "");
            Create("b3", "");
            Assert.Equal(5, CInvoke.Delete("b2"));
            Assert.False(CInvoke.GetInstance("b2"));
            Assert.True(CInvoke.GetInstance("b1"));
            Assert.True(CInvoke.GetInstance("b3"));
            // The deleted nick can be created again before Reset clears everything.
            Create("b2", "");
            Assert.Equal(5, CInvoke.Reset(""));
            Assert.False(CInvoke.GetInstance("b1"));
            Assert.False(CInvoke.GetInstance("b3"));
        }

        [Fact]
        public void SSBreakPoint_ReturnsSuccess()
        {
            Assert.Equal(5, CInvoke.SSBreakPoint(""));
        }
    }
}
