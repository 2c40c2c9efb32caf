/*
 * Installs a five-episode patch archive next to untouched game archives, behind a Windows Forms
 * window. Program.Load reads an embedded JSON manifest of Entry records and an embedded zip
 * holding one payload per episode. InstallerForm.Run hands both, with the chosen folder, to
 * Engine.Install on a worker thread. Install checks every original and payload and builds one Plan
 * per episode before writing anything. It then stages all payloads as temp files and swaps them
 * in, and on any error it rolls back the applied plans in reverse order. Main can instead run a
 * self-test or render the form to a PNG.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Linq;

/// <summary>
/// One manifest record filled by JavaScriptSerializer, so field names must match the JSON keys.
/// episodio keys the payload dictionary, file and sha256 describe the patch to write, and originale
/// with originale_sha256 describe the game archive that must already be present.
/// </summary>
public class Entry {
  public int episodio;
  public string cartella;
  public string file;
  public string sha256;
  public string originale;
  public string originale_sha256;
}

/// <summary>
/// Per-episode state for one Install run. Existed chooses between swapping the target with a backup
/// and moving it in fresh. Applied marks the plans that rollback must undo.
/// </summary>
public class Plan {
  public Entry Entry;
  public string Target;
  public string Backup;
  public string Stage;
  public byte[] Bytes;
  public bool Existed;
  public bool Applied;
}

public static class Engine {
  /// <summary>
  /// Returns uppercase hex without separators, 64 characters for SHA-256. Callers compare through
  /// Equal, so manifest hashes may use either case.
  /// </summary>
  public static string Hash(byte[] b) {
    using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "");
  }
  /// <summary>
  /// Hashes from a stream instead of reading the whole archive into memory.
  /// </summary>
  public static string FileHash(string p) {
    using (var f = File.OpenRead(p)) using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(f)).Replace("-", "");
  }
  static bool Equal(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
  /// <summary>
  /// Walks from path up to the drive root and throws if any level is a reparse point, such as a
  /// symlink or junction, so a linked folder cannot redirect writes.
  /// </summary>
  static void SafeDirectory(string path) {
    for (DirectoryInfo d = new DirectoryInfo(path); d != null; d = d.Parent)
      if ((d.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Dossier lié non pris en charge : " + d.FullName);
  }
  /// <summary>
  /// Depth-limited recursive search that collects files named name into hits. It stops once two
  /// hits exist, because the caller only needs to know whether exactly one was found. Depth 4
  /// covers root plus four levels of subfolders. Linked folders and this installer's backup folders
  /// are skipped so old backups are not counted as copies.
  /// </summary>
  static void Find(string dir, string name, int depth, List<string> hits) {
    if (hits.Count > 1) return;
    foreach (string f in Directory.GetFiles(dir, name)) hits.Add(f);
    if (depth == 0) return;
    foreach (string d in Directory.GetDirectories(dir)) {
      if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0) continue;
      if (Path.GetFileName(d).StartsWith("Backup-Traduzioni-MIS") || Path.GetFileName(d).StartsWith("Backup-Patch-IT")) continue;
      // Subfolders that deny access are ignored; other exceptions propagate to Install.
      try { Find(d, name, depth - 1, hits); } catch (UnauthorizedAccessException) {}
      if (hits.Count > 1) break;
    }
  }
  /// <summary>
  /// Validates everything before touching any file, then writes. failAt is the plan index at which
  /// a simulated error is thrown to exercise rollback; -1 never matches. Failures surface as an
  /// IOException whose message says whether the earlier state was restored.
  /// </summary>
  public static string Install(string root, Entry[] entries, Dictionary<int, byte[]> payload, Action<string> log, int failAt) {
    // Normalizes root to end with exactly one separator, so "C:\Games" becomes "C:\Games\". The
    // prefix check below then cannot accept a sibling such as "C:\Games2\x".
    root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
    if (!Directory.Exists(root)) throw new IOException("Le dossier sélectionné n'existe pas.");
    // Exactly five entries with five distinct episode numbers are required.
    if (entries.Length != 5 || entries.Select(x => x.episodio).Distinct().Count() != 5) throw new IOException("Paquet incomplet.");
    SafeDirectory(root);
    List<Plan> plan = new List<Plan>();
    // A timestamp plus 8 hex characters of a GUID keeps two runs in the same second from sharing a
    // backup folder.
    string backupRoot = Path.Combine(root, "Backup-Traduzioni-MIS", DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
    foreach (Entry e in entries) {
      // Each entry must name the fixed patch file and an original whose name embeds its own
      // episode number.
      if (e.file != "0_MIS_italiano_beta.ttarch" || e.originale != "1_MonkeyIsland" + e.episodio + "_pc_data.ttarch") throw new IOException("Nom de fichier du paquet inattendu.");
      List<string> found = new List<string>();
      // The conventional root/cartella/Pack location wins; the tree is searched only when that
      // file is absent.
      string preferred = Path.Combine(root, e.cartella, "Pack", e.originale);
      if (File.Exists(preferred)) found.Add(preferred);
      else Find(root, e.originale, 4, found);
      // Zero or several matches abort the run before any write.
      if (found.Count != 1) throw new IOException("Épisode " + e.episodio + ": " + (found.Count == 0 ? "introuvable" : "plusieurs copies trouvées ; choisissez un dossier plus précis") + ".");
      string dir = Path.GetDirectoryName(Path.GetFullPath(found[0]));
      SafeDirectory(dir);
      // After full-path resolution, the folder holding the original must still lie under root.
      if (!dir.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException("Chemin extérieur au dossier sélectionné.");
      // The original archive is only hashed and read, never written.
      if (!Equal(FileHash(found[0]), e.originale_sha256)) throw new IOException("Épisode " + e.episodio + ": version incompatible ; aucun fichier modifié.");
      if (!payload.ContainsKey(e.episodio) || !Equal(Hash(payload[e.episodio]), e.sha256)) throw new IOException("Données du correctif corrompues : " + e.episodio);
      string target = Path.Combine(dir, e.file);
      if (File.Exists(target) && (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) throw new IOException("Fichier de correctif lié non pris en charge.");
      // The temp file sits in the target's own folder, so Replace and Move work within one
      // directory. Existed is captured now, before any write.
      plan.Add(new Plan { Entry = e, Target = target, Bytes = payload[e.episodio], Existed = File.Exists(target), Backup = Path.Combine(backupRoot, e.episodio.ToString(), e.file), Stage = Path.Combine(dir, ".MIS-" + Guid.NewGuid().ToString("N") + ".tmp") });
      log("Épisode vérifié : " + e.episodio + " — " + e.cartella);
    }
    // Phase one stages and verifies every payload. A failure here leaves all targets untouched.
    try {
      foreach (Plan p in plan) {
        // CreateNew fails rather than overwrite an existing file of the same name.
        using (FileStream s = new FileStream(p.Stage, FileMode.CreateNew, FileAccess.Write)) s.Write(p.Bytes, 0, p.Bytes.Length);
        if (!Equal(FileHash(p.Stage), p.Entry.sha256)) throw new IOException("Échec de la vérification de la copie temporaire.");
      }
      for (int i = 0; i < plan.Count; i++) {
        Plan p = plan[i];
        if (i == failAt) throw new IOException("Erreur simulée pour vérifier la restauration.");
        // File.Replace moves Stage over Target and saves the previous target as Backup, whose
        // folder must exist first.
        if (p.Existed) { Directory.CreateDirectory(Path.GetDirectoryName(p.Backup)); File.Replace(p.Stage, p.Target, p.Backup); }
        else File.Move(p.Stage, p.Target);
        // Applied is set before the hash check, so a failed verification still rolls this plan
        // back.
        p.Applied = true;
        if (!Equal(FileHash(p.Target), p.Entry.sha256)) throw new IOException("Échec de la vérification finale.");
        log("Épisode mis à jour : " + p.Entry.episodio);
      }
    } catch (Exception ex) {
      List<string> errors = new List<string>();
      // Undoes only applied plans, newest first. Each one gets its old file copied back from the
      // backup, or the newly created target deleted. Per-file errors are collected so one failure
      // does not stop the rest.
      foreach (Plan p in plan.AsEnumerable().Reverse()) if (p.Applied) try {
        if (p.Existed) File.Copy(p.Backup, p.Target, true); else File.Delete(p.Target);
      } catch (Exception e2) { errors.Add(p.Target + ": " + e2.Message); }
      // Combines the original message with either the restored notice or the backup folder plus
      // each failing target, and keeps the original exception as inner.
      throw new IOException(ex.Message + "\r\n" + (errors.Count == 0 ? "Opération annulée : l'état précédent a été restauré." : "Restauration à terminer depuis les sauvegardes dans " + backupRoot + "\r\n" + string.Join("\r\n", errors)), ex);
    } finally {
      // Runs on success and on failure. After a successful Replace or Move the stage file no
      // longer exists, so only leftovers are deleted.
      foreach (Plan p in plan) if (File.Exists(p.Stage)) try { File.Delete(p.Stage); } catch { }
    }
    // The restore list is written only when backups were made, and a failure to write it is
    // ignored because the install already succeeded.
    bool backedUp = plan.Any(x => x.Existed);
    if (backedUp) try {
      File.WriteAllLines(Path.Combine(backupRoot, "RESTAURATION.txt"), plan.Where(x => x.Existed).Select(x => x.Backup + " -> " + x.Target));
    } catch { }
    return "Le correctif français a été installé pour les cinq épisodes.\r\nLes archives originales du jeu sont restées intactes." + (backedUp ? "\r\nSauvegarde des correctifs précédents : " + backupRoot : "");
  }
}

/// <summary>
/// Main window. busy stays true during an install so the window cannot be closed mid-write.
/// </summary>
public class InstallerForm : Form {
  TextBox path = new TextBox();
  TextBox output = new TextBox();
  Button browse = new Button();
  Button install = new Button();
  bool busy;
  public InstallerForm() {
    Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
    Text = "Tales of Monkey Island — Correctif français"; ClientSize = new Size(860, 800); MinimumSize = new Size(800, 780);
    StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 9.5f); AutoScaleMode = AutoScaleMode.Dpi;
    TableLayoutPanel layout = new TableLayoutPanel {
      Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 9, Padding = new Padding(20)
    };
    // Fixed row heights in pixels; 0 marks the percentage row that takes the remaining space,
    // which is the log box in row 7.
    int[] rows = { 74, 56, 146, 40, 52, 160, 22, 0, 30 };
    foreach (int r in rows) layout.RowStyles.Add(r == 0 ? new RowStyle(SizeType.Percent, 100f) : new RowStyle(SizeType.Absolute, r));
    FlowLayoutPanel header = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
    PictureBox icon = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(64, 64), Margin = new Padding(0,6,16,0) };
    // Each image is copied into a new Bitmap, because an Image from FromStream needs its stream
    // open and the stream is disposed here.
    using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("patch-icon.png"))
    using (Image image = Image.FromStream(resource)) icon.Image = new Bitmap(image);
    PictureBox logo = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(260, 76) };
    using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png"))
    using (Image image = Image.FromStream(resource)) logo.Image = new Bitmap(image);
    header.Controls.AddRange(new Control[] { icon, logo });
    layout.Controls.Add(header, 0, 0);
    layout.Controls.Add(new Label { Text = "Tales of Monkey Island — Correctif français\r\nTraduction amateur · Cinq épisodes", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 11f, FontStyle.Bold) }, 0, 1);
    layout.Controls.Add(new Label { Text = "Un nouvel équipage de mots pour l'aventure de Guybrush !\r\nTraduction et révision des textes par Les Traducteurs Pirates.\r\nChoisissez le dossier contenant les cinq épisodes : les correctifs précédents seront sauvegardés avant leur remplacement. Les archives originales du jeu resteront intactes.", Dock = DockStyle.Fill }, 0, 2);
    TableLayoutPanel row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
    row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
    row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 165f));
    // Prefills the default folder only if it exists.
    path.Dock = DockStyle.Fill; path.AccessibleName = "Dossier des jeux"; path.Text = Directory.Exists("D:\\Tales of Monkey Island") ? "D:\\Tales of Monkey Island" : "";
    browse.Text = "Parcourir…"; browse.Dock = DockStyle.Fill;
    browse.Click += (s, e) => { using (FolderBrowserDialog d = new FolderBrowserDialog { Description = "Dossier contenant les cinq épisodes", SelectedPath = path.Text, ShowNewFolderButton = false }) if (d.ShowDialog(this) == DialogResult.OK) path.Text = d.SelectedPath; };
    row.Controls.Add(path, 0, 0); row.Controls.Add(browse, 1, 0);
    layout.Controls.Add(row, 0, 3);
    FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
    install.Text = "Installer / mettre à jour"; install.Size = new Size(210, 46);
    install.Click += Run;
    Button close = new Button { Text = "Fermer", Size = new Size(145, 46) }; close.Click += (s,e)=>Close();
    buttons.Controls.AddRange(new Control[] { install, close });
    layout.Controls.Add(buttons, 0, 4);
    TextBox notice = new TextBox {
      Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
      Font = new Font("Segoe UI", 9f), BackColor = SystemColors.ControlLightLight,
      Text = "AVIS IMPORTANT\r\nProjet amateur non officiel, sans affiliation ni approbation de Telltale Games ou de Lucasfilm. Les marques et les contenus originaux appartiennent à leurs titulaires respectifs. Ce correctif est fourni gratuitement, en l'état, sans garantie de compatibilité ni d'absence d'erreurs. Sauvegardez vos parties avant l'installation. Cette version a fait l'objet de vérifications sur les fichiers, sans test complet en jeu."
    };
    layout.Controls.Add(notice, 0, 5);
    layout.Controls.Add(new Label { Text = "Journal des opérations", Dock = DockStyle.Fill }, 0, 6);
    output.Dock = DockStyle.Fill; output.Multiline = true; output.ReadOnly = true; output.ScrollBars = ScrollBars.Vertical;
    layout.Controls.Add(output, 0, 7);
    var site = new LinkLabel { Text = "Les Traducteurs Pirates · www.traducteurs-pirates.example", AutoSize = true, Anchor = AnchorStyles.Left };
    site.LinkClicked += (s,e)=>{try{Process.Start(new ProcessStartInfo("https://www.traducteurs-pirates.example/"){UseShellExecute=true});}catch(Exception x){MessageBox.Show(this, "Impossible d'ouvrir le site\r\n" + x.Message);}};
    layout.Controls.Add(site, 0, 8); Controls.Add(layout);
  }
  protected override void OnFormClosing(FormClosingEventArgs e) { if (busy) e.Cancel = true; base.OnFormClosing(e); }
  /// <summary>
  /// Disables input and refuses to run while a process whose name starts with the given prefix is
  /// open. It loads the payload on the UI thread, then runs Install on a pool thread. The log
  /// callback uses BeginInvoke because Install calls it off the UI thread, and -1 disables the
  /// simulated failure.
  /// </summary>
  async void Run(object sender, EventArgs args) {
    busy = true; install.Enabled = browse.Enabled = path.Enabled = false; output.Clear();
    string selected = path.Text;
    try {
      foreach (Process p in Process.GetProcesses()) using (p) if (p.ProcessName.StartsWith("MonkeyIsland10", StringComparison.OrdinalIgnoreCase)) throw new IOException("Fermez les jeux avant de mettre à jour le correctif.");
      var data = Program.Load();
      string result = await Task.Run(() => Engine.Install(selected, data.Item1, data.Item2, s => BeginInvoke(new Action(() => output.AppendText(s + "\r\n"))), -1));
      output.AppendText(result); MessageBox.Show(this, result, "Terminé", MessageBoxButtons.OK, MessageBoxIcon.Information);
    } catch (Exception ex) { output.AppendText(ex.Message); MessageBox.Show(this, ex.Message, "Échec de l'installation", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    finally { busy = false; install.Enabled = browse.Enabled = path.Enabled = true; }
  }
}

public static class Program {
  /// <summary>
  /// Returns the manifest plus payload bytes keyed by episodio, read from zip entries named
  /// "&lt;episode&gt;.ttarch". A missing entry makes GetEntry return null and Open throw. A
  /// duplicate episode makes Dictionary.Add throw.
  /// </summary>
  public static Tuple<Entry[], Dictionary<int, byte[]>> Load() {
    Assembly assembly = Assembly.GetExecutingAssembly();
    Entry[] manifest;
    using (StreamReader r = new StreamReader(assembly.GetManifestResourceStream("manifest.json")))
      manifest = new JavaScriptSerializer().Deserialize<Entry[]>(r.ReadToEnd());
    Dictionary<int, byte[]> payload = new Dictionary<int, byte[]>();
    using (Stream zipStream = assembly.GetManifestResourceStream("payload.zip"))
    using (ZipArchive zip = new ZipArchive(zipStream, ZipArchiveMode.Read))
      foreach (Entry e in manifest) using (Stream source = zip.GetEntry(e.episodio + ".ttarch").Open())
      using (MemoryStream bytes = new MemoryStream()) { source.CopyTo(bytes); payload.Add(e.episodio, bytes.ToArray()); }
    return Tuple.Create(manifest, payload);
  }
  /// <summary>
  /// "--self-test dir" calls SelfTest.Run, writes any exception to ERRORE.txt in dir and returns 1.
  /// "--preview file" renders the form to a PNG. Any other arguments open the installer normally.
  /// </summary>
  [STAThread] public static int Main(string[] args) {
    if (args.Length == 2 && args[0] == "--self-test") {
      try { SelfTest.Run(args[1]); return 0; } catch (Exception ex) { File.WriteAllText(Path.Combine(args[1], "ERRORE.txt"), ex.ToString()); return 1; }
    }
    Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
    if (args.Length == 2 && args[0] == "--preview") {
      using (InstallerForm f = new InstallerForm()) {
        // Zero opacity and no taskbar entry keep the form unseen. DoEvents and PerformLayout let
        // it lay out before DrawToBitmap captures it.
        f.Opacity = 0; f.ShowInTaskbar = false; f.Show(); Application.DoEvents(); f.PerformLayout();
        using (Bitmap bmp = new Bitmap(f.Width, f.Height)) { f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height)); bmp.Save(args[1], System.Drawing.Imaging.ImageFormat.Png); }
      }
      return 0;
    }
    Application.Run(new InstallerForm());
    return 0;
  }
}
