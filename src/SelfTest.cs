using System;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// Checks the installer inside the given folder alone, never in a game folder: it lays out five
/// episodes of its own, forces a failure to check the rollback, then installs for real.
/// </summary>
public static class SelfTest {
  public static void Run(string dir) {
    var data = Program.Load();
    // The real originals are not there, so each entry is copied with the hash of the stand-in
    // original written here; every other field stays as shipped.
    Entry[] entries = data.Item1.Select(e => new Entry { episodio = e.episodio, cartella = e.cartella, file = e.file, sha256 = e.sha256, originale = e.originale }).ToArray();
    foreach (Entry e in entries) {
      string pack = Path.Combine(dir, e.cartella, "Pack");
      Directory.CreateDirectory(pack);
      byte[] original = Encoding.UTF8.GetBytes("Archive originale d'essai, épisode " + e.episodio);
      File.WriteAllBytes(Path.Combine(pack, e.originale), original);
      File.WriteAllText(Path.Combine(pack, e.file), "Correctif précédent, épisode " + e.episodio);
      e.originale_sha256 = Engine.Hash(original);
    }
    bool failed = false;
    try { Engine.Install(dir, entries, data.Item2, s => { }, entries.Length / 2); } catch (IOException) { failed = true; }
    if (!failed) throw new IOException("Autotest : l'erreur simulée n'a pas interrompu l'installation.");
    foreach (Entry e in entries) {
      string pack = Path.Combine(dir, e.cartella, "Pack");
      if (File.ReadAllText(Path.Combine(pack, e.file)) != "Correctif précédent, épisode " + e.episodio) throw new IOException("Autotest, épisode " + e.episodio + " : le correctif précédent n'a pas été restauré.");
      if (Directory.GetFiles(pack, ".MIS-*.tmp").Length != 0) throw new IOException("Autotest, épisode " + e.episodio + " : un fichier temporaire est resté.");
    }
    Engine.Install(dir, entries, data.Item2, s => { }, -1);
    foreach (Entry e in entries) {
      string pack = Path.Combine(dir, e.cartella, "Pack");
      if (!string.Equals(Engine.FileHash(Path.Combine(pack, e.file)), e.sha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("Autotest, épisode " + e.episodio + " : le correctif installé ne correspond pas au paquet.");
      if (Engine.FileHash(Path.Combine(pack, e.originale)) != e.originale_sha256) throw new IOException("Autotest, épisode " + e.episodio + " : l'archive originale a été modifiée.");
    }
  }
}
