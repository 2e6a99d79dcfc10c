/*
 * Creates and reads QR codes that carry QrData, and shows them in a panel. Decode validates and
 * downscales a bitmap before ZXing reads it. The camera, file and clipboard entries all end by
 * handing a parsed QrData to the caller's receive callback. File and clipboard reads decode on a
 * worker thread; their result or error is delivered only if the parent control is still alive.
 * QrPanel pulls data from its source delegate and redraws the QR only when the encoded text
 * changes.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using ZXing;
using ZXing.Common;

namespace Ponte
{
public static class QrTools
{
    public static Bitmap Encode(string payload)
    { return new BarcodeWriter{Format=BarcodeFormat.QR_CODE,Options=new EncodingOptions{Width=720,Height=720,Margin=4}}.Write(payload); }
    public static QrData Decode(Bitmap bitmap)
    {
        // Rejects sides under 16 or over 16000 pixels, and images over 64 million pixels; the long
        // cast keeps the product from overflowing int.
        if(bitmap==null||bitmap.Width<16||bitmap.Height<16||bitmap.Width>16000||bitmap.Height>16000||(long)bitmap.Width*bitmap.Height>64000000L)
            throw new ArgumentException(UiText.Text("Imagem do QR muito grande ou inválida."));
        // Caps the longer side at 2400 pixels and never enlarges: a 4800×3000 image gets scale 0.5
        // and is decoded at 2400×1500.
        double scale=Math.Min(1,2400/(double)Math.Max(bitmap.Width,bitmap.Height));
        using(Bitmap source=new Bitmap(bitmap,new Size(Math.Max(1,(int)(bitmap.Width*scale)),Math.Max(1,(int)(bitmap.Height*scale)))))
        {
            BarcodeReader reader=new BarcodeReader{AutoRotate=true,Options=new ZXing.Common.DecodingOptions{TryHarder=true,TryInverted=true,PossibleFormats=new[]{BarcodeFormat.QR_CODE}}};
            var result=reader.Decode(source);
            if(result==null)throw new ArgumentException(UiText.Text("QR Code não encontrado. Use uma imagem nítida com o QR completo."));
            return QrData.Parse(result.Text);
        }
    }
    public static QrData ReadFile(string path)
    {
        // Checks the file size before GDI+ loads the image, so files over 20,000,000 bytes are
        // never decoded.
        if(new FileInfo(path).Length>20000000)
            throw new ArgumentException(UiText.Text("A imagem deve ter até 20 MB."));
        using(Bitmap bitmap=new Bitmap(path))return Decode(bitmap);
    }
    public static void Read(IWin32Window parent,Action<QrData> receive)
    {
        ContextMenuStrip menu=new ContextMenuStrip();
        menu.Items.Add(UiText.Text("Ler com a câmera"),null,delegate{using(QrCamera camera=new QrCamera(receive))camera.ShowDialog(parent);});
        menu.Items.Add(UiText.Text("Abrir imagem do QR Code"),null,delegate{
            using(OpenFileDialog open=new OpenFileDialog{Title=UiText.Text("Ler QR Code"),Filter="Imagens|*.png;*.jpg;*.jpeg;*.bmp;*.gif"})
            if(open.ShowDialog(parent)==DialogResult.OK)ReadFileAsync(parent,open.FileName,receive);});
        menu.Items.Add(UiText.Text("Ler imagem da área de transferência"),null,delegate{Try(parent,delegate{
            if(!Clipboard.ContainsImage())throw new ArgumentException(UiText.Text("Copie uma imagem de QR Code primeiro."));
            // The clipboard image is copied into a new Bitmap, which ReadBitmapAsync takes
            // ownership of and disposes; the original is released here immediately.
            using(Image image=Clipboard.GetImage())ReadBitmapAsync(parent,new Bitmap(image),receive);});});
        PopupLifetime.DisposeAfterClose(menu);
        menu.Show(Cursor.Position);
    }
    /// <summary>
    /// A window that is not a Control cannot be checked and is treated as alive.
    /// </summary>
    static bool Alive(IWin32Window parent) { return !(parent is Control control) || !control.IsDisposed; }
    /// <summary>
    /// Because this is async void, exceptions cannot reach the caller, so every failure is shown in
    /// a message box here.
    /// </summary>
    async static void ReadFileAsync(IWin32Window parent,string path,Action<QrData> receive)
    {
        try
        {
            QrData data=await Task.Run(()=>ReadFile(path));
            if(Alive(parent))receive(data);
        }catch(Exception error)
        {
            if(Alive(parent))MessageBox.Show(parent,error.Message,UiText.Text("Ponte · QR Code"));
        }
    }
    async static void ReadBitmapAsync(IWin32Window parent,Bitmap image,Action<QrData> receive)
    {
        try
        {
            // The using keeps the bitmap alive until the worker finishes decoding, then disposes
            // it on both success and failure.
            using(Bitmap owned=image)
            {
                QrData data=await Task.Run(()=>Decode(owned));
                if(Alive(parent))receive(data);
            }
        }catch(Exception error)
        {
            if(Alive(parent))MessageBox.Show(parent,error.Message,UiText.Text("Ponte · QR Code"));
        }
    }
    public static void Try(IWin32Window parent,Action action)
    {
        try{action();}catch(Exception error){MessageBox.Show(parent,error.Message,UiText.Text("Ponte · QR Code"));}
    }
}

sealed class QrPanel:Panel
{
    readonly Func<QrData> source; readonly PictureBox picture; readonly Label status; readonly Button copy, share;
    /// <summary>
    /// key is the last encoded text, empty when there is no data; bitmap is the displayed image,
    /// which the panel owns.
    /// </summary>
    string key; Bitmap bitmap;
    public QrPanel(Func<QrData> source,float scale)
    {
        // Sizes are design values times scale: at scale 1.5 the QR is 252 pixels and the panel 312
        // pixels high.
        this.source=source;int side=(int)(168*scale);Height=(int)(208*scale);BackColor=Color.White;
        picture=new PictureBox{Left=0,Top=0,Width=side,Height=side,SizeMode=PictureBoxSizeMode.Zoom,BackColor=Color.White};
        status=new Label{Left=side+(int)(16*scale),Top=0,Width=(int)(290*scale),Height=(int)(70*scale),Text=UiText.Text("Leia o QR para preencher a conexão."),AutoSize=false};
        copy=new Button{Text=UiText.Text("Copiar QR"),Left=status.Left,Top=(int)(80*scale),Width=(int)(135*scale),Height=(int)(34*scale)};
        share=new Button{Text=UiText.Text("Compartilhar"),Left=status.Left,Top=(int)(125*scale),Width=(int)(150*scale),Height=(int)(34*scale)};
        Controls.AddRange(new Control[]{picture,status,copy,share});
        // Labels do not expand themselves when the parent is enlarged.
        Resize+=delegate{status.Width=Math.Max((int)(160*scale),Width-status.Left);};
        copy.Click+=delegate{QrTools.Try(this,delegate{QrData data=source();if(data==null)throw new Exception(UiText.Text("Gere um código válido antes de copiar."));using(Bitmap image=QrTools.Encode(data.Encode()))Clipboard.SetImage(image);status.Text=UiText.Text("QR copiado. Cole a imagem onde desejar.");});};
        share.Click+=delegate{
            ContextMenuStrip menu=new ContextMenuStrip();
            // The connection text is URL-escaped into a WhatsApp share link, opened through the
            // shell.
            menu.Items.Add(UiText.Text("WhatsApp (texto da conexão)"),null,delegate{QrTools.Try(this,delegate{QrData data=Required();Process.Start(new ProcessStartInfo("https://wa.me/?text="+Uri.EscapeDataString(data.ShareText())){UseShellExecute=true});});});
            menu.Items.Add(UiText.Text("Copiar dados da conexão"),null,delegate{QrTools.Try(this,delegate{Clipboard.SetText(Required().ShareText());});});
            menu.Items.Add(UiText.Text("Salvar imagem do QR"),null,delegate{QrTools.Try(this,delegate{QrData data=Required();using(SaveFileDialog save=new SaveFileDialog{Filter=UiText.Text("QR Code PNG|*.png"),FileName="Ponte-QR.png"})if(save.ShowDialog(FindForm())==DialogResult.OK){using(Bitmap image=QrTools.Encode(data.Encode()))image.Save(save.FileName,ImageFormat.Png);}});});
            PopupLifetime.DisposeAfterClose(menu);
            menu.Show(share,new Point(0,share.Height));};
    }
    QrData Required()
    {
        QrData data=source();
        if(data==null)throw new Exception(UiText.Text("O QR não está disponível. Confira endereço, acesso e código."));
        return data;
    }
    public void RefreshQr()
    {
        // Only ArgumentException from source counts as no data; other exceptions propagate.
        QrData data=null;try{data=source();}catch(ArgumentException){}
        string value=data==null?"":data.Encode();
        // An unchanged value keeps the current image. Otherwise the old bitmap is detached from
        // the PictureBox before it is disposed.
        if(value==key)return;key=value;picture.Image=null;if(bitmap!=null){bitmap.Dispose();bitmap=null;}
        copy.Enabled=share.Enabled=data!=null;
        status.Text=data==null?UiText.Text("QR indisponível. Clique em Encontrar endereço e confira se o acesso e o código estão ativos."):UiText.Text("Leia o QR ou compartilhe os dados para preencher a conexão.");
        if(data!=null){bitmap=QrTools.Encode(value);picture.Image=bitmap;}
    }
    /// <summary>
    /// Clears the PictureBox first so it never paints a disposed bitmap.
    /// </summary>
    protected override void Dispose(bool disposing){if(disposing&&bitmap!=null){picture.Image=null;bitmap.Dispose();bitmap=null;}base.Dispose(disposing);}
}

}
