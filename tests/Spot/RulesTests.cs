/*
 * Checks version-gated rules in the shared library. OfficeAppsWindows2004Checker decides from the
 * Windows build and a file's product fields whether a path needs its workaround, and it maps paths
 * to and from the renamed copy. Two extension methods order enum values by an attribute and
 * compare lists item by item. Checker fakes the OS version as 10.0.build and hands the checker one
 * fake version record for any file.
 */
using System;
using System.Collections.Generic;
using Spot.Common.Enums;
using Spot.Common.ExtensionMethods;
using Spot.Common.WindowsWorkarounds;
using Spot.Common.Wrappers;
using Xunit;

namespace Tests.SpotLibrary
{
    public class RulesTests
    {
        private class FakeSystemInfo : ISystemInfo
        {
            public OperatingSystem OSVersion { get; set; }
        }

        private class FakeVersionInfo : IFileVersionInfoWrapper, IFileVersionInfoGetter
        {
            public string ProductVersion { get; set; }
            public string ProductName { get; set; }
            public string OriginalFilename { get; set; }
            public string FileDescription { get; set; }
            public string FileVersion { get; set; }

            /// <summary>
            /// Every file name yields this same object, so one instance stands for whatever path
            /// the checker inspects.
            /// </summary>
            public IFileVersionInfoWrapper GetVersionInfo(string fileName) => this;
        }

        private static OfficeAppsWindows2004Checker Checker(int build, FakeVersionInfo info)
        {
            var system = new FakeSystemInfo { OSVersion = new OperatingSystem(PlatformID.Win32NT, new Version(10, 0, build)) };
            return new OfficeAppsWindows2004Checker(system, info);
        }

        [Fact]
        public void OfficeCheckerDecidesByProductBuildAndProfile()
        {
            var word = new FakeVersionInfo { ProductName = "Microsoft Office", FileDescription = "Microsoft Word" };
            var oneNote = new FakeVersionInfo { ProductName = "Microsoft OneNote" };
            // The lower-case product name still counts as a match on build 19041 below, so the
            // product check ignores case.
            var excel = new FakeVersionInfo { ProductName = "microsoft office", FileDescription = "Microsoft Excel" };
            var other = new FakeVersionInfo { ProductName = "Notepad" };

            Assert.True(Checker(19041, excel).IsOfficeAppOverWindowsVersionsWithIssue(@"C:\o\EXCEL.EXE"));
            // Build 18363 is not among the affected builds, so the same file is not flagged.
            Assert.False(Checker(18363, excel).IsOfficeAppOverWindowsVersionsWithIssue(@"C:\o\EXCEL.EXE"));
            Assert.False(Checker(19041, other).IsOfficeAppOverWindowsVersionsWithIssue(@"C:\n.exe"));
            Assert.True(Checker(19042, word).IsWordOrOneNoteOverWindowsVersionsWithIssue(@"C:\o\WINWORD.EXE"));
            // oneNote has no FileDescription, so its product name alone passes this narrower
            // check, while excel fails it.
            Assert.True(Checker(19042, oneNote).IsWordOrOneNoteOverWindowsVersionsWithIssue(@"C:\o\ONENOTE.EXE"));
            Assert.False(Checker(19042, excel).IsWordOrOneNoteOverWindowsVersionsWithIssue(@"C:\o\EXCEL.EXE"));

            var cleanup = Checker(19041, word);
            // With the custom cleanup profile set, the check returns false and paths come back
            // unchanged.
            cleanup.IsCustomCleanupProfile = true;
            Assert.False(cleanup.IsWordOrOneNoteOverWindowsVersionsWithIssue(@"C:\o\WINWORD.EXE"));
            Assert.Equal(@"C:\o\WINWORD.EXE", cleanup.GetWorkaroundedFilePath(@"C:\o\WINWORD.EXE"));
        }

        [Fact]
        public void OfficeCheckerRenamesAndRestoresPath()
        {
            // No product fields are set, yet the path is still renamed.
            var checker = Checker(19041, new FakeVersionInfo());
            string renamed = checker.GetWorkaroundedFilePath(System.IO.Path.Combine("o", "WINWORD.EXE"));

            // The suffix goes in before the extension, and GetOriginalFilePath strips it off
            // again.
            Assert.Equal(System.IO.Path.Combine("o", "WINWORD_dnlauncher.EXE"), renamed);
            Assert.Equal(System.IO.Path.Combine("o", "WINWORD.EXE"), checker.GetOriginalFilePath(renamed));
        }

        private enum Ordered
        {
            /// <summary>
            /// Values and order attributes run in different sequences, so the result can only come
            /// from the attributes.
            /// </summary>
            [EnumOrder(2)] Last = 0,
            Unordered = 1,
            [EnumOrder(1)] Middle = 2,
            [EnumOrder(-1)] First = 3
        }

        [Fact]
        public void GetWithOrderSortsByAttributeKeepingDeclarationOrderOnTies()
        {
            // Traced: First (-1) gives 3; Unordered, which has no attribute, falls between -1 and
            // 1 and gives 1; Middle (1) gives 2; Last (2) gives 0.
            Assert.Equal(new object[] { 3, 1, 2, 0 }, (object[])typeof(Ordered).GetWithOrder());
            Assert.Equal(new object[] { 3, 1, 2, 0 }, (object[])Ordered.Last.GetWithOrder());
            // A type that is not an enum is rejected.
            Assert.Throws<ArgumentException>(() => typeof(int).GetWithOrder());
        }

        [Fact]
        public void EqualsAllComparesNullsCountsAndItems()
        {
            Assert.True(((IList<int>)null).EqualsAll(null));
            Assert.False(new List<int> { 1 }.EqualsAll(null));
            Assert.False(new List<int> { 1, 2 }.EqualsAll(new List<int> { 1 }));
            // The same items in another order are unequal, so items are compared by position.
            Assert.False(new List<int> { 1, 2 }.EqualsAll(new List<int> { 2, 1 }));
            Assert.True(new List<int> { 1, 2 }.EqualsAll(new List<int> { 1, 2 }));
        }
    }
}
