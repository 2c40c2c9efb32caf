/*
 * Exercises the installer end to end on throwaway folders: each test copies the games tree shipped
 * beside the test binaries, or makes an empty temp folder, and loads the packaged entries and
 * payloads with Program.Load. Engine.Install is then run with a discarding or collecting log
 * callback; its last argument is -1 for a normal run, while other values force a simulated failure
 * partway through. Refusal captures the expected IOException and returns only its message, so
 * checks match on message fragments. The last tests drive Program.Main through command-line
 * switches and set the form's private busy field by reflection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class InstallerTests {
  /// <summary>
  /// The "N" Guid format gives 32 hex digits without dashes, so every call yields a new path;
  /// nothing is created on disk here.
  /// </summary>
  static string Temp() { return Path.Combine(Path.GetTempPath(), "correttivo-" + Guid.NewGuid().ToString("N")); }
  // A fresh copy of the stand-in games folder from stubs/, so every test can write to it.
  static string Games() {
    string from = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs", "Tales of Monkey Island");
    string root = Temp();
    foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) {
      // The substring keeps the path below the source root, leading separator included, so plain
      // concatenation rebuilds the same relative layout under root.
      string to = root + f.Substring(from.Length);
      Directory.CreateDirectory(Path.GetDirectoryName(to)); File.Copy(f, to);
    }
    return root;
  }
  static string Pack(string root, Entry e) { return Path.Combine(root, e.cartella, "Pack"); }
  static string Refusal(string root, Entry[] m, Dictionary<int, byte[]> payload) {
    return Assert.Throws<IOException>(() => Engine.Install(root, m, payload, s => { }, -1)).Message;
  }

  [Fact] public void InstallPlacesFivePatchesThenBacksThemUpOnUpdate() {
    string root = Games(); var data = Program.Load(); List<string> log = new List<string>();
    string result = Engine.Install(root, data.Item1, data.Item2, log.Add, -1);
    foreach (Entry e in data.Item1) {
      Assert.Equal(data.Item2[e.episodio], File.ReadAllBytes(Path.Combine(Pack(root, e), e.file)));
      Assert.Equal(e.originale_sha256, Engine.FileHash(Path.Combine(Pack(root, e), e.originale)));
    }
    Assert.Equal(5, log.Count(l => l.StartsWith("Épisode vérifié"))); Assert.Equal(5, log.Count(l => l.StartsWith("Épisode mis à jour")));
    Assert.DoesNotContain("Sauvegarde", result); Assert.False(Directory.Exists(Path.Combine(root, "Backup-Traduzioni-MIS")));
    // Changing episode 1's installed patch makes the second run find a differing file, which must
    // be saved under a backup subfolder named by the episode number, with five lines of restore
    // notes, before the patch is rewritten.
    File.WriteAllText(Path.Combine(Pack(root, data.Item1[0]), data.Item1[0].file), "ancien");
    result = Engine.Install(root, data.Item1, data.Item2, s => { }, -1);
    // Single fails if the first run had already created a backup or the second created more than
    // one.
    string backup = Directory.GetDirectories(Path.Combine(root, "Backup-Traduzioni-MIS")).Single();
    Assert.Contains(backup, result);
    Assert.Equal("ancien", File.ReadAllText(Path.Combine(backup, "1", data.Item1[0].file)));
    Assert.Equal(5, File.ReadAllLines(Path.Combine(backup, "RESTAURATION.txt")).Length);
    Assert.Equal(data.Item2[1], File.ReadAllBytes(Path.Combine(Pack(root, data.Item1[0]), data.Item1[0].file)));
  }

  [Fact] public void FailureRollsBackAppliedEpisodes() {
    string root = Games(); var data = Program.Load(); Entry[] m = data.Item1;
    File.WriteAllText(Path.Combine(Pack(root, m[0]), m[0].file), "ancien");
    // With a failure forced at 3, the message must report a restore: episode 1 gets its earlier
    // patch back, episodes 2 to 5, which had none, stay without one, and no .MIS-*.tmp file
    // remains anywhere.
    IOException ex = Assert.Throws<IOException>(() => Engine.Install(root, m, data.Item2, s => { }, 3));
    Assert.Contains("l'état précédent a été restauré", ex.Message);
    Assert.Equal("ancien", File.ReadAllText(Path.Combine(Pack(root, m[0]), m[0].file)));
    foreach (Entry e in m.Skip(1)) Assert.False(File.Exists(Path.Combine(Pack(root, e), e.file)));
    Assert.Empty(Directory.GetFiles(root, ".MIS-*.tmp", SearchOption.AllDirectories));
  }

  [Fact] public void InstallRefusesBadFoldersManifestsAndArchives() {
    var data = Program.Load(); Entry[] m = data.Item1; var p = data.Item2;
    Assert.Contains("n'existe pas", Refusal(Path.Combine(Games(), "absent"), m, p));
    Assert.Contains("incomplet", Refusal(Games(), m.Take(4).ToArray(), p));
    // A duplicated episode standing in for the fifth counts as incomplete, like a missing one.
    Assert.Contains("incomplet", Refusal(Games(), new[] { m[0], m[1], m[2], m[3], m[0] }, p));
    string root = Games(); var other = Program.Load(); other.Item1[2].file = "autre.ttarch";
    Assert.Contains("inattendu", Refusal(root, other.Item1, p));
    File.Delete(Path.Combine(Pack(root, m[1]), m[1].originale));
    Assert.Contains("Épisode 2: introuvable", Refusal(root, m, p));
    root = Games(); string original = Path.Combine(Pack(root, m[1]), m[1].originale);
    // The original is copied into a and moved into b, so none remains in Pack and two copies exist
    // elsewhere.
    Directory.CreateDirectory(Path.Combine(root, "a")); Directory.CreateDirectory(Path.Combine(root, "b"));
    File.Copy(original, Path.Combine(root, "a", m[1].originale)); File.Move(original, Path.Combine(root, "b", m[1].originale));
    Assert.Contains("plusieurs copies", Refusal(root, m, p));
    // Appending one byte changes the archive's hash, which the installer reports as an
    // incompatible version.
    root = Games(); File.AppendAllText(Path.Combine(Pack(root, m[4]), m[4].originale), "x");
    Assert.Contains("Épisode 5: version incompatible", Refusal(root, m, p));
    // No patch file may exist anywhere after a refusal, so every check must finish before anything
    // is written.
    Assert.Empty(Directory.GetFiles(root, m[0].file, SearchOption.AllDirectories));
    // Payloads are copied and episode 3's replaced by one byte; the message lists the corrupt
    // episode numbers.
    var bad = new Dictionary<int, byte[]>(p); bad[3] = new byte[] { 1 };
    Assert.Contains("corrompues : 3", Refusal(root = Games(), m, bad));
    Assert.Empty(Directory.GetFiles(root, m[0].file, SearchOption.AllDirectories));
  }

  /// <summary>
  /// The original is found outside Pack and the patch written beside it, while the copy inside the
  /// backup folder must not count as a second copy.
  /// </summary>
  [Fact] public void SearchFindsMovedOriginalAndSkipsBackups() {
    string root = Games(); var data = Program.Load(); Entry e = data.Item1[2];
    string moved = Path.Combine(root, e.cartella, "Data", "Archives");
    Directory.CreateDirectory(moved); File.Move(Path.Combine(Pack(root, e), e.originale), Path.Combine(moved, e.originale));
    Directory.CreateDirectory(Path.Combine(root, "Backup-Traduzioni-MIS", "old"));
    File.Copy(Path.Combine(moved, e.originale), Path.Combine(root, "Backup-Traduzioni-MIS", "old", e.originale));
    Engine.Install(root, data.Item1, data.Item2, s => { }, -1);
    Assert.Equal(data.Item2[3], File.ReadAllBytes(Path.Combine(moved, e.file)));
  }

  [Fact] public void SelfTestPassesOnEmptyFolderAndReportsFailure() {
    string dir = Temp(); Directory.CreateDirectory(dir);
    Assert.Equal(0, Program.Main(new[] { "--self-test", dir }));
    Assert.False(File.Exists(Path.Combine(dir, "ERRORE.txt")));
    dir = Temp();
    // A directory occupying the name of episode 3's patch file makes the self-test fail, so Main
    // returns 1 and ERRORE.txt names that file.
    Directory.CreateDirectory(Path.Combine(dir, "Episode 3", "Pack", "0_MIS_italiano_beta.ttarch"));
    Assert.Equal(1, Program.Main(new[] { "--self-test", dir }));
    Assert.Contains("0_MIS_italiano_beta.ttarch", File.ReadAllText(Path.Combine(dir, "ERRORE.txt")));
  }

  [Fact] public void PreviewSavesPictureAndCloseWaitsForInstall() {
    string file = Temp() + ".png";
    Assert.Equal(0, Program.Main(new[] { "--preview", file }));
    using (Image image = Image.FromFile(file)) Assert.True(image.Width >= 860 && image.Height >= 800);
    using (InstallerForm form = new InstallerForm()) {
      FieldInfo busy = typeof(InstallerForm).GetField("busy", BindingFlags.NonPublic | BindingFlags.Instance);
      // DoEvents lets the close request be handled; while busy is true the form must stay
      // undisposed, and it closes once busy is cleared.
      form.Show(); busy.SetValue(form, true); form.Close(); Application.DoEvents();
      Assert.False(form.IsDisposed);
      busy.SetValue(form, false); form.Close(); Application.DoEvents();
      Assert.True(form.IsDisposed);
    }
  }
}
