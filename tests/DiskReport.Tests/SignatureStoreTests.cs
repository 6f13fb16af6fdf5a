/*
 * Tests the file signature store: Verify's status for matching, mismatched, unknown, empty,
 * missing and linked files; that tail rules count only in a deep check; and how Parse reads rule
 * strings. Each test rebuilds the store, writes sample files to one shared temp folder, and drops
 * each file's cached result first.
 */
using System.Text;
using Xunit;

namespace DiskReport.Tests;

public class SignatureStoreTests
{
    static readonly string Dir = Directory.CreateTempSubdirectory("sigtest").FullName;

    static SignatureStore Store()
    {
        // The program starts from the embedded table, written beside the executable.
        File.Delete(SignatureStore.ExternalPath);
        SignatureStore.EnsureBootstrapped();
        return SignatureStore.Instance;
    }

    static string Write(string name, byte[] data)
    {
        string p = Path.Combine(Dir, name);
        File.WriteAllBytes(p, data);
        // Verify caches results by path, so without this a rewritten file would return its earlier
        // result.
        SignatureStore.Cache.Remove(p);
        return p;
    }

    [Fact]
    public void Verify_passes_matching_head_fails_wrong_head_and_knows_no_rule()
    {
        var store = Store();
        Assert.True(store.UsingExternal);
        Assert.True(store.HasPatternsFor("png"));

        // False asks for a head-only check; the whole 12-byte file is kept as Head.
        var png = store.Verify(Write("a.png", new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13 }), false);
        Assert.Equal(HdrStatus.Pass, png.Status);
        Assert.Equal(12, png.Head.Length);

        // A PDF named .png fails and is recognised as what it really is.
        var fake = store.Verify(Write("b.png", Encoding.ASCII.GetBytes("%PDF-1.7\n% some text that is not an image")), false);
        Assert.Equal(HdrStatus.Fail, fake.Status);
        Assert.Equal(Loc.T("hdr_reason_mismatch"), fake.Reason);
        Assert.Equal("pdf", fake.Actual);
        // Verify stores the very result object it returns in the cache.
        Assert.Same(fake, SignatureStore.Cache.Get(Path.Combine(Dir, "b.png")));

        var unknown = store.Verify(Write("c.xyz", Encoding.ASCII.GetBytes("hello")), false);
        Assert.Equal(HdrStatus.Unknown, unknown.Status);

        var empty = store.Verify(Write("d.png", Array.Empty<byte>()), false);
        Assert.Equal(HdrStatus.Fail, empty.Status);
        Assert.Equal(Loc.T("hdr_reason_empty"), empty.Reason);

        // A path that cannot be opened is a read error, not a failed check.
        var missing = store.Verify(Path.Combine(Dir, "none.png"), false);
        Assert.Equal(HdrStatus.ReadError, missing.Status);
    }

    [Fact]
    public void Link_reason_and_link_texts_are_in_both_tables()
    {
        var store = Store();
        string[] keys = { "hdr_reason_link", "t_link", "t_link_broken", "hdr_table_outdated" };
        // The first text is the reason Verify gives a link; T falls back to Chinese, so an
        // English text equal to the Chinese one is missing from En.
        string[] Texts()
        {
            // With isLink set, Verify returns Unknown even though no file exists at that path.
            var link = store.Verify(Path.Combine(Dir, "link.png"), false, 0, isLink: true);
            Assert.Equal(HdrStatus.Unknown, link.Status);
            return keys.Skip(1).Select(Loc.T).Prepend(link.Reason).ToArray();
        }
        var zh = Texts();
        Loc.SetLang("en");
        try
        {
            var en = Texts();
            for (int i = 0; i < keys.Length; i++)
            {
                // Each text must differ from its key, and the English one from the Chinese one.
                Assert.NotEqual(keys[i], zh[i]);
                Assert.NotEqual(zh[i], en[i]);
            }
        }
        finally { Loc.SetLang("zh-TW"); }
    }

    [Fact]
    public void Tail_rules_apply_only_to_a_deep_check()
    {
        var store = Store();
        // A fixed VHD carries its "conectix" footer in the last 512 bytes.
        var data = new byte[2048];
        Encoding.ASCII.GetBytes("conectix").CopyTo(data, data.Length - 512);
        string p = Write("disk.vhd", data);
        Assert.Equal(HdrStatus.Fail, store.Verify(p, false).Status);
        // Removing the cached head-only result makes the deep call read the file again.
        SignatureStore.Cache.Remove(p);
        Assert.Equal(HdrStatus.Pass, store.Verify(p, true).Status);
    }

    [Fact]
    public void Parse_reads_wildcards_offsets_and_tail_offsets()
    {
        // Twenty-four hex digits give 12 bytes; each ?? pair becomes a null entry that matches any
        // byte.
        var wild = SignatureStore.Parse("52494646????????57454250")!;
        Assert.Equal(12, wild.Pat.Length);
        Assert.Null(wild.Pat[4]);
        Assert.Equal((byte)0x57, wild.Pat[8]);
        Assert.Equal(0, wild.Offset);

        // Hex written with spaces between the bytes is still hex.
        var spaced = SignatureStore.Parse("89 50 4E 47")!;
        Assert.Equal(new byte?[] { 0x89, 0x50, 0x4E, 0x47 }, spaced.Pat);

        var at = SignatureStore.Parse("ascii:ftyp @4")!;
        Assert.Equal(4, at.Offset);
        // Span counts the bytes needed from the start: offset 4 plus the 4 pattern bytes gives 8.
        Assert.Equal(8, at.Span);
        Assert.Equal((byte)'f', at.Pat[0]);
        Assert.False(at.Deep);

        var tail = SignatureStore.Parse("ascii:koly@-512")!;
        Assert.Equal(-512, tail.Offset);
        // A negative offset counts from the end, so the span is 512 and the rule is deep.
        Assert.Equal(512, tail.Span);
        Assert.True(tail.Deep);

        // A large positive offset also makes a rule deep.
        Assert.True(SignatureStore.Parse("ascii:CD001@32769")!.Deep);
        // An invalid hex digit, or a blank rule, gives null instead of a rule.
        Assert.Null(SignatureStore.Parse("hex:4G"));
        Assert.Null(SignatureStore.Parse(" "));
    }
}
