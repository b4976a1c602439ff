/*
 * Shows a borderless exit dialog with a message and five buttons, each tied to one GameExitChoice.
 * A click stores that choice in Choice and closes the form, with DialogResult Cancel for the
 * cancel button and OK for the others. The background image comes from Embedded.Get, is painted to
 * cover the form under a dark translucent layer, and is disposed when the form closes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal enum GameExitChoice
{
    Cancel,
    Restart,
    ClearCache,
    AnotherAccount,
    Exit
}

internal sealed class ExitMenuForm : Form
{
    private static readonly Color Gold = Color.FromArgb(232, 190, 104);
    private Image _background;

    public GameExitChoice Choice { get; private set; }

    public ExitMenuForm()
    {
        // Cancel is the default, so closing the form any other way reports Cancel.
        Choice = GameExitChoice.Cancel;
        Text = "ÇIKIŞ";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(830, 300);
        BackColor = Color.FromArgb(7, 13, 27);
        Padding = new Padding(2);

        try
        {
            // uygulamanın kendi arka planı (içeriden)
            string bg = Embedded.Get("background.jpg", "assets");
            if (bg != null && File.Exists(bg))
                _background = Image.FromStream(new MemoryStream(File.ReadAllBytes(bg)));
        }
        catch { _background = null; }

        var title = new Label { Text = "ÇIKIŞ", ForeColor = Color.FromArgb(255, 205, 75), Font = new Font("Georgia", 22, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(20, 22, 790, 42), BackColor = Color.Transparent };
        var body = new Label { Text = "Oyundan çıkmak mı, oyunu yeniden başlatmak (yeniden giriş) mı,\nyoksa bu oyun açık kalırken başka bir hesapla yeni bir oyun açmak\nmi istiyorsunuz?", ForeColor = Color.White, Font = new Font("Segoe UI", 11), TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(45, 78, 740, 66), BackColor = Color.Transparent };
        var cacheInfo = new Label { Text = "Önbelleği Temizle: oyun dosyaları silinir ve yeniden indirilir\n(görüntüler bozuksa ya da bir güncelleme gerekliyse).", ForeColor = Color.White, Font = new Font("Segoe UI", 10.5f), TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(40, 158, 750, 48), BackColor = Color.Transparent };
        Controls.Add(title); Controls.Add(body); Controls.Add(cacheInfo);

        // The buttons are laid out left to right with 10-pixel gaps: 40+160 ends at 200, and the
        // next starts at 210; the last ends at 680+110=790, leaving 40 pixels to the 830 edge.
        Button[] buttons =
        {
            MakeButton("Yeniden Başlat", GameExitChoice.Restart, Color.FromArgb(50, 139, 255), 40, 226, 160),
            MakeButton("Önbelleği Temizle", GameExitChoice.ClearCache, Color.FromArgb(24, 43, 75), 210, 226, 180),
            MakeButton("Başka Hesap Aç", GameExitChoice.AnotherAccount, Color.FromArgb(24, 43, 75), 400, 226, 170),
            MakeButton("Çıkış", GameExitChoice.Exit, Color.FromArgb(145, 34, 50), 580, 226, 90),
            MakeButton("Vazgeç", GameExitChoice.Cancel, Color.FromArgb(24, 43, 75), 680, 226, 110)
        };
        Controls.AddRange(buttons);

        Paint += (s, e) =>
        {
            Graphics g = e.Graphics;
            if (_background != null)
            {
                // The larger ratio makes the image cover the form: a 1920x1080 image in 830x300
                // scales by 0.432 to 830x466 at y=-83, so its top and bottom are cropped.
                float scale = Math.Max((float)ClientSize.Width / _background.Width, (float)ClientSize.Height / _background.Height);
                int w = (int)(_background.Width * scale), h = (int)(_background.Height * scale);
                var rect = new Rectangle((ClientSize.Width - w) / 2, (ClientSize.Height - h) / 2, w, h);
                g.DrawImage(_background, rect);
                // Alpha 170 of 255 darkens the image so the white text stays readable.
                using (var scrim = new SolidBrush(Color.FromArgb(170, 7, 13, 27))) g.FillRectangle(scrim, ClientRectangle);
            }
            else
                using (var fallback = new SolidBrush(Color.FromArgb(245, 10, 24, 50))) g.FillRectangle(fallback, ClientRectangle);
            // Insetting by 1 and shrinking by 3 keeps the 2-pixel gold border inside the client
            // area.
            using (var pen = new Pen(Gold, 2)) g.DrawRectangle(pen, 1, 1, ClientSize.Width - 3, ClientSize.Height - 3);
        };
        // Forces one repaint once the form is visible, so the custom background is drawn.
        Shown += (s, e) => Invalidate();
        FormClosed += (s, e) => { if (_background != null) _background.Dispose(); };
    }

    private Button MakeButton(string text, GameExitChoice choice, Color color, int x, int y, int width)
    {
        Button button = new Button
        {
            Text = text,
            Tag = choice,
            Bounds = new Rectangle(x, y, width, 44),
            FlatStyle = FlatStyle.Flat,
            BackColor = color,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        button.FlatAppearance.BorderColor = Color.FromArgb(65, 85, 120);
        button.Click += delegate
        {
            // The choice is read back from Tag, where MakeButton stored it.
            Choice = (GameExitChoice)button.Tag;
            if (Choice == GameExitChoice.Cancel) { DialogResult = DialogResult.Cancel; Close(); return; }
            DialogResult = DialogResult.OK;
            Close();
        };
        return button;
    }
}
