/*
 * Builds and runs the program's main WinForms window. It has a fixed sidebar and a scrolling
 * content panel that ShowPage empties and refills for one of seven page numbers: 0 home, 1 alerts,
 * 2 settings, 3 reusable invite, 4 add a PC, 5 connect a device, and 6 all saved PCs. Builder
 * methods store the controls of the current page in fields. RefreshState then updates whichever of
 * those fields are non-null, on a one-second timer and after every action. Host,
 * NotificationMonitor, AlertQueue and PcPairingStore are created once in the constructor and
 * outlive page rebuilds. At most one PcViewer is open at a time, and a pending language change or
 * a main-window close waits until that viewer has closed.
 */
using Microsoft.Win32;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Ponte {
internal sealed class HostWindow : Form {
    private static readonly Color Ink=Color.FromArgb(25,47,42), Muted=Color.FromArgb(100,118,112), Paper=Color.FromArgb(244,247,244), Accent=Color.FromArgb(29,105,82), Mint=Color.FromArgb(222,241,231), Navy=Color.FromArgb(19,42,35);
    /// <summary>
    /// Set only while page 4 is shown, and cleared by ShowPage. It refills the name, address and
    /// code fields and reveals the manual card, so ApplyLanguage can restore typed text after
    /// rebuilding the page.
    /// </summary>
    private Action<string[]> pcRestoreDraft;
    /// <summary>
    /// Ratio of the actual or preview DPI to 96. Every design coordinate passes through S, and W
    /// converts real widths back into design units.
    /// </summary>
    private readonly float layoutScale;
    /// <summary>
    /// Converts design units to pixels. At 144 DPI layoutScale is 1.5, so S(24) = 36.
    /// </summary>
    private int S(int value) { return (int)Math.Round(value * layoutScale); }
    /// <summary>
    /// Gives the client width in design units, floored. An 780-pixel-wide card at scale 1.5 gives
    /// 520, so W(card)-48 keeps a 24-unit margin on each side.
    /// </summary>
    private int W(Control control) { return (int)Math.Floor(control.ClientSize.Width / layoutScale); }
    /// <summary>
    /// Converts points to pixels at 96 per inch, then applies layoutScale. Size 10 gives 13.33 px
    /// at 96 DPI and 20 px at 144 DPI.
    /// </summary>
    private Font UiFont(float size, FontStyle style=FontStyle.Regular, string family="Segoe UI") { return new Font(family, size*96f/72f*layoutScale, style, GraphicsUnit.Pixel); }
    private readonly bool previewMode;
    private readonly Host host;
    private readonly WindowsDesktop desktop = new WindowsDesktop();
    private readonly NotificationMonitor monitor;
    private readonly AlertQueue alerts;
    private readonly PcPairingStore pcStore;
    /// <summary>
    /// The single open remote viewer, or null. OpenPc reuses it, and its FormClosed handler resets
    /// it to null.
    /// </summary>
    private PcViewer pcViewer;
    /// <summary>
    /// True while a pairing request from page 4 is in progress. ApplyLanguage, the QR import and
    /// the "Outra forma" button all do nothing while it is set.
    /// </summary>
    private bool pcConnecting;
    /// <summary>
    /// Stops FormClosing from attaching more than one close-after-viewer handler when the user
    /// tries to close the window several times.
    /// </summary>
    private bool pcClosingMain;
    private readonly string settingsPath;
    private readonly Timer timer;
    private readonly Panel content;
    private readonly Label heading, subheading, accessPill;
    private Label brandHint;
    private Label sideFoot;
    private Label footerText;
    private readonly Button[] navigation = new Button[3];
    private Label status, devices, codeHint, alertStatus, summaryAlerts, selectionLabel, networkStatus, feedback;
    private TextBox code, address, appNames;
    private CheckBox includeText;
    private Button languageButton;
    private Button connectDevice, toggle, copyCode, newCode, alertToggle, findAddress;
    private TextBox inviteCode;
    private Label inviteStatus;
    private Button createInvite, copyInvite, revokeInvite;
    /// <summary>
    /// Last text reported through host.Status. It is stored untranslated and passed through
    /// UiText.Text each time it is displayed, so a language change also affects it.
    /// </summary>
    private string lastHostStatus = "Ative o acesso quando quiser conectar um dispositivo.";
    private string lastAlertStatus = "Avisos pausados";
    /// <summary>
    /// Empty until FindAddress discovers an address. It is shared by pages 2 and 5 and by
    /// CurrentQr, which produces no QR while it is blank.
    /// </summary>
    private string savedAddress = "";
    private int currentPage;
    /// <summary>
    /// querying blocks overlapping Tailscale lookups. layingOut stops SizeCards from re-entering
    /// itself through the SizeChanged events it causes.
    /// </summary>
    private bool querying, layingOut;
    private QrPanel qr;
    private Action<QrData> pcQrImport;
    /// <summary>
    /// Holds the localized error from a failed PcPairingStore load. When pcStore is null it is
    /// shown in place of the saved-PC list and the pairing result.
    /// </summary>
    private string pcStoreError;

    /// <summary>
    /// Adds a card holding only a button back to page 0. Sub-pages 3 to 6 call it first, so it is
    /// always the top card.
    /// </summary>
    private void BackToHome() {
        var back=AddCard(56); ButtonOn(back,UiText.Text("Voltar ao Início"),16,10,180,36,(s,e)=>ShowPage(0),false);
    }
    private void BuildHome() {
        heading.Text = UiText.Text("Seu PC, sempre perto."); subheading.Text = UiText.Text("Acesse um PC ou permita acesso a este computador.");
        BuildRecentHome(false);
        var own = AddCard(190); LabelOn(own, UiText.Text("Permitir acesso a este PC"),24,18,560,34,17,Ink,FontStyle.Bold);
        LabelOn(own, Environment.MachineName,24,57,560,28,13,Ink,FontStyle.Bold); status=LabelOn(own,lastHostStatus,24,91,W(own)-48,30,10,Muted);
        // Toggle is async void and runs synchronously up to its first await, so host.Start has
        // already been tried before host.Active is checked again here. Page 5 opens only if
        // activation took effect.
        connectDevice=ButtonOn(own,UiText.Text("Conectar um dispositivo"),24,134,255,38,(s,e)=>{ if(!host.Active) Toggle(null,EventArgs.Empty); if(host.Active) ShowPage(5); },true);
        toggle=ButtonOn(own,UiText.Text("Ativar acesso"),292,134,170,38,Toggle,false);
    }
    private void BuildRecentHome(bool all) {
        // With no store, the list is treated as empty, and the empty-state label shows
        // pcStoreError instead of the hint.
        var pcs=pcStore==null?new PcPairing[0]:pcStore.Recent.ToArray();
        var shown=all?pcs:pcs.Take(3).ToArray();
        // The card height grows with the rows: a 93-unit header plus 74 per shown PC, plus 44 for
        // the "see all" button when some are hidden. Two PCs give 241. Five PCs on the home view
        // show three, giving 93+222+44 = 359. An empty list gives 164.
        var card=AddCard(shown.Length==0?164:93+shown.Length*74+(pcs.Length>shown.Length?44:0));
        LabelOn(card,all?UiText.Text("Todos os PCs salvos"):UiText.Text("Acessar um PC"),24,18,380,34,17,Ink,FontStyle.Bold);
        var add=ButtonOn(card,UiText.Text("Adicionar PC"),W(card)-172,18,148,36,(s,e)=>ShowPage(4),false);
        add.Anchor=AnchorStyles.Top|AnchorStyles.Right;
        if(shown.Length==0) {
            LabelOn(card,pcStore==null?pcStoreError:UiText.Text("Nenhum PC salvo. Use QR Code, cole os dados ou preencha manualmente."),24,70,W(card)-48,69,10,Muted);
            return;
        }
        for(int i=0;i<shown.Length;i++){
            var pc=shown[i]; int y=65+i*74;
            LabelOn(card,(pc.Favorite?"★ ":"")+pc.Name,24,y,W(card)-270,26,12,Ink,FontStyle.Bold);
            // DateTime.MinValue marks a pairing that has never recorded a connection. Other values
            // are stored in UTC and converted to local time only for display.
            LabelOn(card,pc.LastConnectedUtc==DateTime.MinValue?UiText.Text("Pareado · sem data de acesso"):UiText.Text("Último acesso: ")+pc.LastConnectedUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"),24,y+29,W(card)-270,26,9,Muted);
            // The lambdas capture the loop-local pc rather than i, so each row's buttons act on
            // their own pairing.
            var connect=ButtonOn(card,UiText.Text("Conectar"),W(card)-222,y+8,135,38,(s,e)=>OpenPc(pc),true);connect.Anchor=AnchorStyles.Top|AnchorStyles.Right;
            var menu=ButtonOn(card,"•••",W(card)-74,y+8,50,38,(s,e)=>SavedPcMenu(pc,(Button)s),false);menu.Anchor=AnchorStyles.Top|AnchorStyles.Right;menu.AccessibleName=UiText.Text("Opções de ")+pc.Name;
        }
        if(pcs.Length>shown.Length) ButtonOn(card,UiText.Text("Ver todos os PCs"),24,70+shown.Length*74,190,35,(s,e)=>ShowPage(6),false);
    }
    /// <summary>
    /// Builds a popup with favorite, rename and forget actions for one saved PC. After each
    /// successful store change it rebuilds the current page (0 or 6) so the list reflects the
    /// change. Store failures show a message, and the list is left as it was.
    /// </summary>
    private void SavedPcMenu(PcPairing pc,Button button) {
        var menu=new ContextMenuStrip();
        menu.Items.Add(pc.Favorite?UiText.Text("Desfavoritar"):UiText.Text("Favoritar"),null,(s,e)=>{
            // The name and favorite flag are passed in full, so toggling the favorite keeps the
            // current name and renaming keeps the current flag.
            try { pcStore.Update(pc,pc.Name,!pc.Favorite,null); ShowPage(currentPage); }
            catch { MessageBox.Show(this,UiText.Text("Não foi possível salvar. Tente novamente."),"Ponte"); }
        });
        menu.Items.Add(UiText.Text("Renomear"),null,(s,e)=>{
            using(var dialog=new Form{Text=UiText.Text("Renomear PC"),StartPosition=FormStartPosition.CenterParent,ClientSize=new Size(S(370),S(145)),Font=Font,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false}){
            // The 50-character limit matches the name field on page 4.
            var value=Field(dialog,pc.Name,18,18,334,34,false);value.Multiline=false;value.MaxLength=50;
            var ok=ButtonOn(dialog,UiText.Text("Salvar"),160,83,90,36,null,true);ok.DialogResult=DialogResult.OK;
            var cancel=ButtonOn(dialog,UiText.Text("Cancelar"),262,83,90,36,null,false);cancel.DialogResult=DialogResult.Cancel;
            dialog.AcceptButton=ok;dialog.CancelButton=cancel;
            if(dialog.ShowDialog(this)==DialogResult.OK){try{pcStore.Update(pc,value.Text,pc.Favorite,null);ShowPage(currentPage);}catch{MessageBox.Show(this,UiText.Text("Não foi possível salvar o nome."),"Ponte");}}
            }
        });
        menu.Items.Add(UiText.Text("Esquecer PC"),null,(s,e)=>{
            // Forgetting is refused while any viewer is open, not only one for this PC.
            if(pcViewer!=null && !pcViewer.IsDisposed){MessageBox.Show(this,UiText.Text("Desconecte o acesso remoto antes de esquecer um PC."),"Ponte");return;}
            if(MessageBox.Show(this,UiText.Text("Remover este PC dos acessos salvos aqui? Para revogar sua autorização, use o PC remoto."),UiText.Text("Esquecer PC"),MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes) return;
            try{pcStore.Forget(pc);ShowPage(currentPage);}catch{MessageBox.Show(this,UiText.Text("Não foi possível remover. Tente novamente."),"Ponte");}
        });
        // A menu created per click has to be disposed. DisposeAfterClose is attached before Show.
        PopupLifetime.DisposeAfterClose(menu); menu.Show(button,new Point(0,button.Height));
    }
    private void BuildConnectDevice() {
        BackToHome();
        heading.Text=UiText.Text("Conectar um dispositivo.");subheading.Text=UiText.Text("No outro dispositivo, leia o QR ou cole os dados compartilhados.");
        var invite=AddCard(520);LabelOn(invite,Environment.MachineName,24,18,W(invite)-48,32,17,Ink,FontStyle.Bold);
        // A read-only, single-line code box. RefreshState fills it with the grouped pairing code
        // or a status text.
        code=Field(invite,"",24,63,W(invite)-48,43,true);code.Font=UiFont(20,FontStyle.Bold,"Consolas");code.Multiline=false;code.AutoSize=false;code.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
        codeHint=LabelOn(invite,"",24,113,W(invite)-48,28,9,Muted);
        // The copy goes through Copy, which puts its message in networkStatus when that exists.
        // Page 5 has one, so the confirmation appears there rather than in codeHint.
        copyCode=ButtonOn(invite,UiText.Text("Copiar código"),24,151,148,36,(s,e)=>Copy(host.Code,UiText.Text("Código copiado.")),false);
        newCode=ButtonOn(invite,UiText.Text("Novo código"),184,151,140,36,(s,e)=>{host.NewCode();RefreshState();},false);
        toggle=ButtonOn(invite,UiText.Text("Ativar acesso"),336,151,167,36,Toggle,true);
        // The QR draws from CurrentQr(0): the temporary pairing code together with savedAddress
        // and the machine name.
        qr=new QrPanel(()=>CurrentQr(0), layoutScale){Left=S(24),Top=S(205),Width=invite.Width-S(48),Height=S(180),Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right};invite.Controls.Add(qr);
        LabelOn(invite,UiText.Text("Endereço para preenchimento manual"),24,386,W(invite)-48,25,9,Muted);
        address=Field(invite,savedAddress,24,417,W(invite)-48,34,true);address.Multiline=false;address.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
        // After the lookup, RefreshState runs so the QR picks up the newly found address.
        findAddress=ButtonOn(invite,UiText.Text("Encontrar endereço"),24,469,205,36,async(s,e)=>{await FindAddress();RefreshState();},false);
        networkStatus=LabelOn(invite,"",245,462,W(invite)-269,52,9,Muted);
        var links=AddCard(140);ButtonOn(links,UiText.Text("Como usar?"),24,97,160,32,QrHelp,false);
        ButtonOn(links,UiText.Text("Convite reutilizável"),24,18,225,36,(s,e)=>ShowPage(3),false);
        LabelOn(links,UiText.Text("Opcional: permite vários pareamentos até ser revogado."),24,62,W(links)-48,25,9,Muted);
    }
    private void ChooseLanguage(object sender,EventArgs e) {
        var menu=new ContextMenuStrip();string[] ids=new string[]{"pt","en","es"},labels=new string[]{"Português","English","Español"};
        // index copies i because the for-loop variable is shared by every closure. Without the
        // copy, every item would see the final value, 3, and index past the arrays.
        for(int i=0;i<ids.Length;i++){int index=i;var item=menu.Items.Add(labels[i]);((ToolStripMenuItem)item).Checked=UiText.Language==ids[index];item.Click+=(s,ev)=>ApplyLanguage(ids[index]);}
        PopupLifetime.DisposeAfterClose(menu);menu.Show(languageButton,new Point(0,languageButton.Height));
    }
    /// <summary>
    /// Rebuilds the whole window in another language. It keeps the unsaved text on page 4 and on
    /// the alerts page across the rebuild.
    /// </summary>
    private void ApplyLanguage(string id) {
        // Ignored while a pairing request is running, because rebuilding page 4 would dispose the
        // controls that request reports into.
        if(pcConnecting) return;
        bool busy=pcViewer!=null && !pcViewer.IsDisposed;
        try{UiText.Select(id,busy);}catch{MessageBox.Show(this,UiText.Text("Não foi possível salvar. Tente novamente."),"Ponte");return;}
        // While a viewer is open, the choice is kept as pending and the window is not rebuilt. The
        // viewer's `FormClosed` handler applies it through this method, so the drafts are kept.
        if(busy){MessageBox.Show(this,UiText.Text("O idioma será aplicado quando o acesso remoto terminar."),"Ponte");return;}
        string[] draft=null;
        // The three page-4 fields are found by MaxLength: 50 for name, 300 for address and 64 for
        // code. Those limits must stay unique within the page, or Single throws. The order here
        // must match the order pcRestoreDraft expects.
        if(currentPage==4){var values=content.Controls.Cast<Control>().SelectMany(c=>c.Controls.Cast<Control>()).OfType<TextBox>().ToArray();draft=new[]{values.Single(t=>t.MaxLength==50).Text,values.Single(t=>t.MaxLength==300).Text,values.Single(t=>t.MaxLength==64).Text};}
        string appDraft=appNames==null?null:appNames.Text;
        bool? textDraft=includeText==null?(bool?)null:includeText.Checked;
        ShowPage(currentPage);
        // The draft is restored only if some field held text. That way an untouched page stays on
        // the choices card.
        if(draft!=null && draft.Any(v=>v.Length>0) && pcRestoreDraft!=null) pcRestoreDraft(draft);
        if(appDraft!=null && appNames!=null) appNames.Text=appDraft;
        if(textDraft.HasValue && includeText!=null) includeText.Checked=textDraft.Value;
    }
    private void QrHelp(object sender,EventArgs e){MessageBox.Show(this,UiText.Text("No PC que será acessado, use Início → Conectar um dispositivo. O QR reúne nome, endereço e código. No cliente, use Adicionar PC ou Conectar meu PC e escolha Ler QR Code. Aponte a câmera para a outra tela ou abra a imagem recebida. Se a imagem estiver neste celular, abra a imagem em vez de apontar a câmera para a própria tela. Confira os dados e confirme Parear e conectar. Para texto recebido no WhatsApp, use Colar dados. O QR não substitui o Tailscale."),UiText.Text("Como conectar por QR Code"));}
    /// <summary>
    /// Builds page 4 with two cards. The choices card offers QR, clipboard or manual entry, and a
    /// hidden manual card holds the fields and the pair button. The Tag "hidden" makes SizeCards
    /// skip a card, so it must change together with Visible. The delegates pcQrImport and
    /// pcRestoreDraft close over this page's controls and are valid only until the next ShowPage.
    /// </summary>
    private void BuildPcAccess() {
        BackToHome();
        heading.Text = UiText.Text("Adicionar PC.");
        subheading.Text = UiText.Text("No PC remoto, abra Início e escolha Conectar um dispositivo.");
        var choices=AddCard(245);
        LabelOn(choices,UiText.Text("Como deseja preencher?"),24,18,W(choices)-48,32,17,Ink,FontStyle.Bold);
        var manual=AddCard(375);
        manual.Visible=false;manual.Tag="hidden";
        LabelOn(manual, UiText.Text("Confira os dados do PC"), 24,16,W(manual)-48,32,16,Ink,FontStyle.Bold);
        LabelOn(manual, UiText.Text("Nome ou apelido"),24,58,300,24,10,Muted);
        var name=Field(manual,"",24,86,W(manual)-48,34,false);name.Multiline=false;name.MaxLength=50;name.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
        LabelOn(manual, UiText.Text("Endereço do PC remoto"),24,132,400,24,10,Muted);
        var endpoint=Field(manual,"",24,160,W(manual)-48,34,false);endpoint.Multiline=false;endpoint.MaxLength=300;endpoint.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
        LabelOn(manual, UiText.Text("Código ou convite"),24,205,400,24,10,Muted);
        var pairing=Field(manual,"",24,233,W(manual)-48,34,false);pairing.Multiline=false;pairing.MaxLength=64;pairing.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
        var connect=ButtonOn(manual, UiText.Text("Parear e conectar"),24,281,220,38,null,true);
        var result=LabelOn(manual,"",24,327,W(manual)-48,44,9,Muted);
        // Checks IsDisposed because the delegate can outlive its controls if it is called after a
        // rebuild.
        pcRestoreDraft=values=>{if(name.IsDisposed)return;name.Text=values[0];endpoint.Text=values[1];pairing.Text=values[2];choices.Visible=false;choices.Tag="hidden";manual.Visible=true;manual.Tag=null;SizeCards();};
        Action reveal=()=>{choices.Visible=false;choices.Tag="hidden";manual.Visible=true;manual.Tag=null;SizeCards();name.Focus();};
        ButtonOn(choices,UiText.Text("Ler QR Code"),24,70,190,39,(s,e)=>QrTools.Read(this,pcQrImport),true);
        // The clipboard text is parsed and imported inside QrTools.Try. A parse failure is handled
        // there instead of escaping the click handler.
        ButtonOn(choices,UiText.Text("Colar dados"),228,70,190,39,(s,e)=>QrTools.Try(this,()=>pcQrImport(QrData.Parse(Clipboard.GetText()))),false);
        ButtonOn(choices,UiText.Text("Preencher manualmente"),24,132,245,37,(s,e)=>reveal(),false);
        ButtonOn(choices,UiText.Text("Como usar?"),24,190,190,36,QrHelp,false);
        ButtonOn(manual,UiText.Text("Outra forma"),258,281,160,38,(s,e)=>{
            if(pcConnecting)return;
            // Going back clears only the code field and keeps the name and address.
            manual.Visible=false;manual.Tag="hidden";choices.Visible=true;choices.Tag=null;pairing.Clear();SizeCards();
        },false);
        pcQrImport=data=>{
            // Import is ignored while pairing, or once the user has left page 4, so a late QR
            // result cannot overwrite another page.
            if(pcConnecting || currentPage!=4 || name.IsDisposed || endpoint.IsDisposed)return;
            name.Text=data.Name;endpoint.Text=data.Address;pairing.Text=data.Code;
            reveal();
            result.Text=data.Code.Length==0?UiText.Text("Endereço preenchido. Informe um código ou convite."):UiText.Text("Dados preenchidos. Confira e clique em Parear e conectar.");
        };
        if(pcStore==null) {connect.Enabled=false;result.Text=pcStoreError;}
        // Pairs over the network off the UI thread, saves the pairing, and opens the viewer. The
        // field values are read before the await because the page may be rebuilt while the request
        // runs.
        connect.Click+=async(s,e)=>{
            if(pcConnecting)return;
            // Only one viewer can exist. A second pairing attempt just brings the open one
            // forward.
            if(pcViewer!=null && !pcViewer.IsDisposed){pcViewer.Activate();return;}
            var url=endpoint.Text;var shared=pairing.Text;var alias=name.Text;
            pcConnecting=true;connect.Enabled=false;result.Text=UiText.Text("Verificando o PC remoto…");
            try{
                // After success the code field is cleared so the used code is not reused, and the
                // window returns home only if it is still on page 4.
                var saved=await Task.Run(()=>PcApi.Pair(url,shared,alias));pcStore.Put(saved);if(IsDisposed)return;if(!pairing.IsDisposed)pairing.Clear();OpenPc(saved);if(currentPage==4)ShowPage(0);
            }catch(Exception error){if(!result.IsDisposed)result.Text=UiText.Text(error.Message);}finally{pcConnecting=false;if(!connect.IsDisposed)connect.Enabled=true;}
        };
    }
    /// <summary>
    /// Opens the single remote viewer, or focuses it if one is already open.
    /// </summary>
    private void OpenPc(PcPairing pairing) {
        if(pcViewer!=null && !pcViewer.IsDisposed){pcViewer.Activate();return;}
        pcViewer=new PcViewer(pairing);
        // After connecting, the last-access time is saved, and only the pages that list saved PCs
        // (0 and 6) are rebuilt to show it.
        pcViewer.Connected=()=>{try{pcStore.MarkConnected(pairing);if(currentPage==0||currentPage==6)ShowPage(currentPage);}catch{MessageBox.Show(this,UiText.Text("O acesso está conectado, mas não foi possível salvar a data nos recentes."),"Ponte");}};
        // A language chosen while the viewer was open is applied now, which returns ApplyLanguage
        // to its normal rebuild path.
        pcViewer.FormClosed+=(s,e)=>{pcViewer=null;if(UiText.Pending!=null)ApplyLanguage(UiText.Pending);};
        pcViewer.Show();
    }
    public HostWindow():this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Ponte")){}
    public HostWindow(string dataFolder):this(dataFolder,0f){}
    /// <summary>
    /// A positive previewDpi forces that DPI and turns on preview mode. Preview mode also skips the
    /// automatic Tailscale lookup in ShowPage.
    /// </summary>
    public HostWindow(string dataFolder,float previewDpi) {
        previewMode=previewDpi>0f;
        UiText.Init(dataFolder,previewMode);
        // A graphics object for the whole screen (handle zero) reads the system DPI. 144 DPI gives
        // a scale of 1.5.
        using(var graphics=Graphics.FromHwnd(IntPtr.Zero)) layoutScale=(previewDpi>0f?previewDpi:graphics.DpiX)/96f;
        // Automatic scaling is turned off because every size is already multiplied by layoutScale.
        // Leaving it on would scale the window twice.
        AutoScaleMode=AutoScaleMode.None;
        Text="Ponte";ClientSize=new Size(S(1020),S(786));MinimumSize=new Size(S(890),S(620));StartPosition=FormStartPosition.CenterScreen;BackColor=Paper;ForeColor=Ink;Font=UiFont(10);
        settingsPath=Path.Combine(dataFolder,"alerts.json");
        // A failed store load leaves pcStore null. The pages treat null as "no saved PCs" and
        // disable pairing.
        try{pcStore=new PcPairingStore(Path.Combine(dataFolder,"pcs.dat"));}catch{pcStoreError=UiText.Text("Não foi possível ler os PCs salvos nesta conta. Os dados foram preservados.");}
        var serializer=new JavaScriptSerializer();
        // A missing file, or JSON that deserializes to null, falls back to default AlertSettings.
        var loaded=File.Exists(settingsPath)?serializer.Deserialize<AlertSettings>(File.ReadAllText(settingsPath)):new AlertSettings();loaded=loaded??new AlertSettings();
        alerts=new AlertQueue(Path.Combine(dataFolder,"events.dat"));
        // The monitor receives a save callback so it can persist its own settings changes to
        // alerts.json.
        monitor=new NotificationMonitor(alerts,loaded,value=>value.Save(settingsPath));
        host=new Host(desktop,new Store(Path.Combine(dataFolder,"devices.dat"),true),alerts,new ReusableInvite(Path.Combine(dataFolder,"invite.dat"),true),PcHostAudio.Create);
        // With ResumeOnAccess set, the initial status says alerts are waiting for access rather
        // than paused.
        if(loaded.ResumeOnAccess)lastAlertStatus="Avisos aguardam ativação do acesso";
        var sidebar=new Panel{Dock=DockStyle.Left,Width=S(194),BackColor=Navy};Controls.Add(sidebar);
        sidebar.Controls.Add(new BridgeMark{Left=S(23),Top=S(30),Size=new Size(S(40),S(40))});
        LabelOn(sidebar, "ponte", 70,25,122,54,26,Color.White,FontStyle.Bold);
        brandHint=LabelOn(sidebar,UiText.Text("SEU PC, PERTO"),28,88,150,26,8,Color.FromArgb(163,187,175));
        string[] names={UiText.Text("Início"),UiText.Text("Avisos"),UiText.Text("Configurações")};
        for(int i=0;i<names.Length;i++){int page=i;navigation[i]=ButtonOn(sidebar,names[i],16,151+i*57,162,46,(s,e)=>ShowPage(page),false);navigation[i].TextAlign=ContentAlignment.MiddleLeft;navigation[i].Padding=new Padding(S(13),0,0,0);navigation[i].FlatAppearance.BorderSize=0;}
        // The label is placed from the bottom of the initial client height and anchored to the
        // bottom, so it moves as the window resizes.
        sideFoot=LabelOn(sidebar,UiText.Text("Feito para acompanhar\nvocê, onde estiver.\n\nWindows · 0.14.0.6 teste"),27,(int)(ClientSize.Height/layoutScale)-127,147,106,9,Color.FromArgb(163,187,175));sideFoot.Anchor=AnchorStyles.Bottom|AnchorStyles.Left;
        // The sidebar foot is hidden when the sidebar is shorter than 590 design units, where it
        // would run into the access pill placed at 475.
        sidebar.SizeChanged+=(s,e)=>sideFoot.Visible=sidebar.Height>=S(590);
        var shell=new Panel{Dock=DockStyle.Fill,Padding=new Padding(S(30),S(20),S(30),S(16))};Controls.Add(shell);shell.BringToFront();
        var top=new Panel{Dock=DockStyle.Top,Height=S(95)};shell.Controls.Add(top);
        heading=LabelOn(top,"",0,8,740,46,24,Ink,FontStyle.Bold);
        languageButton=ButtonOn(top,UiText.Language.ToUpperInvariant()+" ▾",W(top)-108,13,104,36,ChooseLanguage,false);languageButton.Anchor=AnchorStyles.Top|AnchorStyles.Right;languageButton.AccessibleName=UiText.Text("Idioma do aplicativo");heading.Width=top.Width-S(132);heading.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
        subheading=LabelOn(top,"",1,57,650,44,10,Muted);subheading.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
        accessPill=LabelOn(sidebar,UiText.Text("PAUSADO"),27,475,140,30,9,Muted,FontStyle.Bold);accessPill.BackColor=Color.FromArgb(230,235,229);accessPill.TextAlign=ContentAlignment.MiddleCenter;
        var footer=new Panel{Dock=DockStyle.Bottom,Height=S(40)};shell.Controls.Add(footer);footerText=LabelOn(footer,UiText.Text("Mantenha o Ponte aberto e a sessão do Windows desbloqueada."),0,11,740,24,9,Muted);
        // Brought to front so the Fill panel docks last and takes the space left between the top
        // and footer panels.
        content=new Panel{Dock=DockStyle.Fill,AutoScroll=true};shell.Controls.Add(content);content.BringToFront();
        content.SizeChanged+=(s,e)=>SizeCards();
        monitor.Status=text=>{lastAlertStatus=text;RefreshState();};
        // BeginInvoke runs RefreshState on the window's thread whichever thread raises Status. The
        // handle check avoids calling it before the window exists or after it is gone.
        host.Status=text=>{lastHostStatus=text;if(IsHandleCreated&&!IsDisposed)BeginInvoke(new Action(RefreshState));};
        // The one-second tick keeps the code countdown, expiry and access pill current without any
        // explicit event.
        timer=new Timer{Interval=1000};timer.Tick+=(s,e)=>RefreshState();timer.Start();
        SystemEvents.SessionSwitch+=SessionChanged;
        // Closing the main window while a viewer is open is postponed. The viewer is closed first,
        // and the main window then closes itself again once the viewer's FormClosed has run.
        FormClosing+=(sender,e)=>{
            if(pcViewer!=null && !pcViewer.IsDisposed){
                e.Cancel=true;if(pcClosingMain)return;pcClosingMain=true;var viewer=pcViewer;
                viewer.FormClosed+=(closed,args)=>{pcClosingMain=false;if(!IsDisposed&&IsHandleCreated)BeginInvoke(new Action(Close));};
                viewer.Close();
            }
        };
        // SessionSwitch is a static event and keeps a reference to this window until it is
        // removed, so it is unsubscribed here together with disposing the timer, monitor and host.
        FormClosed+=(s,e)=>{timer.Stop();timer.Dispose();monitor.Dispose();SystemEvents.SessionSwitch-=SessionChanged;host.Dispose();};
        ShowPage(0);
        // After the first page is built, the minimum and current sizes are clamped to the screen's
        // working area, so small screens can still show the whole window.
        var usable=Screen.FromControl(this).WorkingArea;
        MinimumSize=new Size(Math.Min(S(890),usable.Width),Math.Min(S(620),usable.Height));
        Size=new Size(Math.Min(Width,usable.Width),Math.Min(Height,usable.Height));
    }
    private Label LabelOn(Control parent,string text,int x,int y,int w,int h,float size,Color color,FontStyle style=FontStyle.Regular) {
        var label=new Label{Text=text,Left=S(x),Top=S(y),Width=S(w),Height=S(h),ForeColor=color,Font=UiFont(size,style),BackColor=Color.Transparent};
        // Labels wider than 430 design units are narrowed to fit the parent, leaving 24 units of
        // right margin, and anchored right so they stretch with it.
        if(w>430){label.Width=Math.Min(S(w),parent.ClientSize.Width-S(x+24));label.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;}
        parent.Controls.Add(label);return label;
    }
    private Button ButtonOn(Control parent,string text,int x,int y,int w,int h,EventHandler action,bool primary) {
        var button=new Button{Text=text,Left=S(x),Top=S(y),Width=S(w),Height=S(h),BackColor=primary?Accent:Color.White,ForeColor=primary?Color.White:Ink,FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand,Font=UiFont(10,FontStyle.Bold)};
        // A null action adds no handler, which is how the dialog buttons that rely on DialogResult
        // are created.
        button.FlatAppearance.BorderColor=Color.FromArgb(208,220,212);button.FlatAppearance.BorderSize=primary?0:1;button.Click+=action;parent.Controls.Add(button);return button;
    }
    private TextBox Field(Control parent,string value,int x,int y,int w,int h,bool readOnly=false) {
        // Fields start multiline. Callers that want a single line set Multiline to false
        // afterwards. Read-only fields are left out of tab order.
        var field=new TextBox{Text=value,Left=S(x),Top=S(y),Width=S(w),Height=S(h),BorderStyle=BorderStyle.FixedSingle,Font=UiFont(11),BackColor=Color.FromArgb(246,249,246),ForeColor=Ink,ReadOnly=readOnly,Multiline=true,TabStop=!readOnly};parent.Controls.Add(field);return field;
    }
    private Card AddCard(int height) {
        // The width is set at creation so that children positioned with W(card) get the right
        // geometry. SizeCards later overrides it. 540 is the lower limit here and in SizeCards.
        var card=new Card{Height=S(height),Width=Math.Max(S(540),content.ClientSize.Width-S(26)),Margin=new Padding(0,0,0,S(16))};
        content.Controls.Add(card);return card;
    }
    /// <summary>
    /// Stacks visible cards top to bottom with 16-unit gaps, widened to the content width less a
    /// scrollbar. It then sets the scroll extent and restores the previous scroll offset.
    /// </summary>
    private void SizeCards() {
        if(layingOut)return;
        layingOut=true;
        try{
            // AutoScrollPosition reports a negative Y when scrolled, so it is negated to get the
            // offset that is restored at the end.
            int scroll=-content.AutoScrollPosition.Y;
            // Scrolling is switched off while moving cards so the panel does not scroll or resize
            // underneath the loop.
            content.AutoScrollMinSize=Size.Empty;content.AutoScroll=false;
            int y=0;
            foreach(Control control in content.Controls){
                if((string)control.Tag=="hidden")continue;
                control.SetBounds(0,y,Math.Max(S(540),content.ClientSize.Width-SystemInformation.VerticalScrollBarWidth-S(10)),control.Height);
                y+=control.Height+S(16);
            }
            // The last card's trailing gap is removed from the scroll height. Three cards of 100
            // units at scale 1 give y = 348 and an extent of 332.
            content.AutoScrollMinSize=new Size(0,Math.Max(0,y-S(16)));
            content.AutoScroll=true;content.PerformLayout();content.AutoScrollPosition=new Point(0,scroll);
        }finally{layingOut=false;}
    }
    /// <summary>
    /// Switches to page number page. It refreshes the shell texts in the current language, disposes
    /// every card, resets all page-control fields to null, builds the new page, and lays it out.
    /// </summary>
    private void ShowPage(int page) {
        if(languageButton!=null){languageButton.Text=UiText.Language.ToUpperInvariant()+" ▾";languageButton.AccessibleName=UiText.Text("Idioma do aplicativo");}
        if(brandHint!=null)brandHint.Text=UiText.Text("SEU PC, PERTO");
        if(footerText!=null)footerText.Text=UiText.Text("Mantenha o Ponte aberto e a sessão do Windows desbloqueada.");
        // Rewrites the sidebar foot on every page change, replacing the text set in the
        // constructor.
        if(sideFoot!=null)sideFoot.Text=UiText.Text("Feito para acompanhar\nvocê, onde estiver.")+"\n\nWindows · 0.14.0.10";
        // These delegates close over controls that are about to be disposed, so they are cleared
        // before the rebuild.
        qr=null;pcQrImport=null;pcRestoreDraft=null;
        currentPage=page;
        content.SuspendLayout();content.AutoScrollPosition=Point.Empty;
        while(content.Controls.Count>0)content.Controls[0].Dispose();
        // Nulling these fields is what lets RefreshState, Copy and FindAddress tell whether a
        // control belongs to the current page.
        connectDevice=null;status=devices=codeHint=alertStatus=summaryAlerts=selectionLabel=networkStatus=feedback=null;code=address=appNames=null;includeText=null;toggle=copyCode=newCode=alertToggle=findAddress=null;inviteCode=null;inviteStatus=null;createInvite=copyInvite=revokeInvite=null;
        // Sub-pages 3 to 6 are opened from home, so the first navigation button stays highlighted
        // for them. Page 5 highlights button 0, and page 1 highlights only button 1.
        for(int i=0;i<navigation.Length;i++){navigation[i].Text=UiText.Text(new[]{UiText.Text("Início"),UiText.Text("Avisos"),UiText.Text("Configurações")}[i]);navigation[i].BackColor=i==page||(i==0&&page>=3)?Color.FromArgb(44,76,61):Navy;navigation[i].ForeColor=i==page||(i==0&&page>=3)?Color.FromArgb(196,243,216):Color.FromArgb(181,199,189);}
        if(page==0)BuildHome();else if(page==1)BuildAlerts();else if(page==2)BuildConnection();else if(page==3)BuildInvitation();else if(page==4)BuildPcAccess();else if(page==5)BuildConnectDevice();else{BackToHome();heading.Text=UiText.Text("PCs salvos.");subheading.Text=UiText.Text("Reconecte usando os pareamentos existentes.");BuildRecentHome(true);}
        content.ResumeLayout();SizeCards();RefreshState();
        // Pages with a QR (3 and 5) start a Tailscale lookup once if no address is known yet,
        // because the QR cannot be built without one.
        if(!previewMode&&qr!=null&&string.IsNullOrEmpty(savedAddress)&&!querying)FindQrAddress();
    }
    private void BuildAlerts() {
        heading.Text=UiText.Text("Seus avisos, por perto.");subheading.Text=UiText.Text("Escolha o que deve chamar sua atenção no celular.");
        var sending=AddCard(231);
        LabelOn(sending,UiText.Text("Envio de notificações"),24,21,520,36,17,Ink,FontStyle.Bold);
        alertStatus=LabelOn(sending,lastAlertStatus,24,63,620,38,11,Muted);
        alertToggle=ButtonOn(sending,UiText.Text("Ativar avisos"),24,114,179,40,ToggleAlerts,true);
        ButtonOn(sending,UiText.Text("Testar envio ao celular"),218,114,235,40,(s,e)=>{
            if(!host.Active){MessageBox.Show(UiText.Text("Ative o acesso na aba Início para enviar o teste."),"Ponte");return;}
            alerts.Add("Ponte",UiText.Text("Teste de envio do Ponte"),UiText.Text("Este teste verifica o envio ao celular. Não confirma a captura dos avisos de outros programas."));
            // Reports whether capture is running when the test item is queued, so the user can
            // tell a test delivery from live capture.
            feedback.Text=monitor.Enabled?UiText.Text("Teste enviado. Confira no celular."):UiText.Text("Teste enviado. A captura dos programas está pausada.");
        },false);
        LabelOn(sending,UiText.Text("O teste verifica o envio ao celular. Para receber avisos dos programas,\nmantenha os avisos ativos. Sua escolha será lembrada ao ativar o acesso."),24,168,650,50,9,Muted);
        var apps=AddCard(330);
        LabelOn(apps,UiText.Text("Quais programas podem avisar?"),24,22,590,32,17,Ink,FontStyle.Bold);
        LabelOn(apps,UiText.Text("Use o nome exibido na central do Windows, um por linha.\nO Codex também pode aparecer como ChatGPT."),24,64,625,50,10,Muted);
        // Shows the monitor's current application list, one per line. SaveSelection reads it back
        // by line.
        appNames=Field(apps,string.Join(Environment.NewLine,monitor.Settings.Apps),24,123,W(apps)-48,72,false);
        appNames.ScrollBars=ScrollBars.Vertical;
        appNames.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
        includeText=new CheckBox{Text=UiText.Text("Incluir título e conteúdo no celular"),Left=S(24),Top=S(210),Width=apps.Width-S(48),Height=S(29),Checked=monitor.Settings.IncludeText,ForeColor=Ink};
        includeText.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
        apps.Controls.Add(includeText);
        LabelOn(apps,UiText.Text("Desmarcado: o celular recebe apenas um aviso genérico do programa."),24,244,640,24,9,Muted);
        ButtonOn(apps,UiText.Text("Salvar seleção"),24,279,168,35,SaveSelection,true);
        feedback=LabelOn(apps,"",209,278,W(apps)-230,43,9,Accent);feedback.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
        var phone=AddCard(91);
        LabelOn(phone,UiText.Text("No celular"),24,17,250,25,11,Ink,FontStyle.Bold);
        LabelOn(phone,UiText.Text("Ative os avisos em segundo plano no Ponte e permita uso de bateria sem restrições.\nSomente notificações publicadas pelo Windows são encaminhadas."),24,46,650,40,9,Muted);
    }
    private void BuildConnection() {
        heading.Text=UiText.Text("Configurações.");subheading.Text=UiText.Text("Conexão privada e dispositivos autorizados.");
        var endpoint=AddCard(227);
        LabelOn(endpoint,UiText.Text("Endereço deste PC"),24,21,550,32,17,Ink,FontStyle.Bold);
        LabelOn(endpoint,UiText.Text("Busque o endereço deste PC e copie para o dispositivo cliente."),24,61,640,31,10,Muted);
        address=Field(endpoint,savedAddress,24,104,W(endpoint)-48,41,true);address.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
        findAddress=ButtonOn(endpoint,UiText.Text("Encontrar endereço"),24,168,200,39,async(s,e)=>await FindAddress(),true);
        ButtonOn(endpoint,UiText.Text("Copiar"),238,168,105,39,(s,e)=>Copy(savedAddress,UiText.Text("Endereço copiado.")),false);
        networkStatus=LabelOn(endpoint,"",365,164,W(endpoint)-389,54,9,Muted);networkStatus.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;

        var share=AddCard(75);ButtonOn(share,UiText.Text("Compartilhar conexão"),24,18,230,38,(s,e)=>ShowPage(5),false);

        var help=AddCard(172);
        LabelOn(help,UiText.Text("Ajuda e dispositivos"),24,20,470,30,15,Ink,FontStyle.Bold);
        ButtonOn(help,UiText.Text("Configurar Tailscale"),24,65,204,38,ShowSetup,false);
        // If revocation cannot be fully saved, hosting is stopped so no device keeps access under
        // a half-applied removal.
        ButtonOn(help,UiText.Text("Remover dispositivos"),242,65,204,38,(s,e)=>{if(MessageBox.Show(UiText.Text("Todos os dispositivos perderão o acesso. O convite reutilizável também será revogado. Continuar?"),UiText.Text("Remover dispositivos"),MessageBoxButtons.YesNo,MessageBoxIcon.Exclamation,MessageBoxDefaultButton.Button2)==DialogResult.Yes){try{host.Revoke();}catch{host.Stop();MessageBox.Show(UiText.Text("Não foi possível salvar toda a remoção. O acesso foi pausado. Tente novamente."),"Ponte");}RefreshState();}},false);
        LabelOn(help,UiText.Text("Remova os dispositivos para cancelar os pareamentos salvos."),24,116,640,22,9,Muted);
        devices=LabelOn(help,"",24,141,640,22,9,Ink);
    }
    private void BuildInvitation() {
        BackToHome();
        heading.Text=UiText.Text("Um convite, vários acessos.");subheading.Text=UiText.Text("Opcional: pareie novamente sem gerar um código a cada vez.");
        var invite=AddCard(300);
        LabelOn(invite,UiText.Text("Convite reutilizável"),24,20,490,34,17,Ink,FontStyle.Bold);
        inviteStatus=LabelOn(invite,"",24,67,W(invite)-48,57,10,Muted);inviteStatus.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
        inviteCode=Field(invite,"",24,134,W(invite)-48,42,true);inviteCode.Font=UiFont(15,FontStyle.Bold,"Consolas");inviteCode.Multiline=false;inviteCode.AutoSize=false;inviteCode.WordWrap=false;inviteCode.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
        createInvite=ButtonOn(invite,UiText.Text("Criar convite"),24,198,181,40,ChangeInvitation,true);
        copyInvite=ButtonOn(invite,UiText.Text("Copiar convite"),217,198,175,40,(s,e)=>Copy(host.InvitationCode,UiText.Text("Convite copiado.")),false);
        revokeInvite=ButtonOn(invite,UiText.Text("Revogar convite"),24,250,181,36,RevokeInvitation,false);

        AddQr(() => CurrentQr(3));

        var guide=AddCard(231);
        LabelOn(guide,UiText.Text("Como usar"),24,20,440,32,16,Ink,FontStyle.Bold);
        LabelOn(guide,UiText.Text("Compartilhe o QR com o dispositivo que deseja autorizar.\nNo cliente, use Conectar meu PC ou Adicionar PC e leia o QR."),24,66,W(guide)-48,59,10,Ink);
        LabelOn(guide,UiText.Text("O Tailscale precisa permitir acesso a este computador.\nO convite permite controle remoto e leitura dos avisos selecionados.\nCompartilhe apenas com quem deve ter esse acesso."),24,134,W(guide)-48,81,10,Muted);
        var duration=AddCard(116);
        LabelOn(duration,UiText.Text("Você controla a duração"),24,17,490,28,13,Ink,FontStyle.Bold);
        LabelOn(duration,UiText.Text("Vale até revogar ou substituir. Ao reabrir o Ponte, ative o acesso.\nUm dispositivo controla a tela por vez. Pareamentos comuns ficam separados."),24,55,W(duration)-48,50,10,Muted);
    }
    private void ChangeInvitation(object sender,EventArgs e) {
        var message=UiText.Text("Quem tiver este convite e acesso ao PC pelo Tailscale poderá controlar a tela e receber os avisos selecionados.\n\nO convite não expira sozinho. Você poderá revogá-lo neste painel.");
        // When an invitation already exists, an extra warning is added because replacing it also
        // cancels earlier invite-based access.
        if(host.InvitationEnabled)message+=UiText.Text("\n\nSubstituir também cancela todos os acessos obtidos pelo convite anterior.");
        message+=UiText.Text("\n\nDeseja criar o convite?");
        if(MessageBox.Show(message,UiText.Text("Criar convite reutilizável"),MessageBoxButtons.YesNo,MessageBoxIcon.Exclamation,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
        // After a failed renewal the window still refreshes, so the invite panel shows the host's
        // actual state.
        try{host.RenewInvitation();}catch{MessageBox.Show(UiText.Text("Não foi possível salvar o novo convite. Nenhuma alteração foi aplicada."),"Ponte");}
        RefreshState();
    }
    private void RevokeInvitation(object sender,EventArgs e) {
        if(MessageBox.Show(UiText.Text("O convite e todos os acessos obtidos por ele deixarão de funcionar. Pareamentos comuns serão mantidos. Continuar?"),UiText.Text("Revogar convite"),MessageBoxButtons.YesNo,MessageBoxIcon.Exclamation,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
        // A failed revocation stops hosting, so the invitation cannot be used until the user
        // retries.
        try{host.DisableInvitation();}catch{host.Stop();MessageBox.Show(UiText.Text("Não foi possível salvar a revogação. O acesso foi pausado. Tente revogar novamente antes de reativar."),"Ponte");}
        RefreshState();
    }
    /// <summary>
    /// Copies a non-empty value and reports it in networkStatus, or in codeHint if the page has no
    /// networkStatus. Clipboard errors become a hint to copy by hand.
    /// </summary>
    private void Copy(string value,string message) {
        if(string.IsNullOrEmpty(value))return;
        try{Clipboard.SetText(value);if(networkStatus!=null)networkStatus.Text=message;else if(codeHint!=null)codeHint.Text=message;}
        catch{MessageBox.Show(UiText.Text("Não foi possível copiar. Selecione o texto e use Ctrl+C."),"Ponte");}
    }
    /// <summary>
    /// Turns hosting on or off. Stopping pauses the monitor first. Starting launches the host and
    /// then enables the monitor, and either failure is reported in one message.
    /// </summary>
    private async void Toggle(object sender,EventArgs e) {
        if(host.Active) {
            monitor.Pause(false);host.Stop();
        } else {
            try{
                // 47831 also appears as the local target in the serve command shown by ShowSetup,
                // so the two values have to stay equal.
                host.Start(47831);
                await monitor.Enable(false);
            }catch(Exception error){MessageBox.Show(UiText.Text("Não foi possível ativar o acesso.\n")+error.Message,"Ponte");}
        }
        RefreshState();
    }
    private async void ToggleAlerts(object sender,EventArgs e) {
        // The pause condition matches the alertToggle label in RefreshState. That includes the
        // "waiting for access" state, so a button reading "Pausar avisos" always pauses.
        if(monitor.Enabled || monitor.Starting || (!host.Active && monitor.Settings.ResumeOnAccess)){monitor.Pause(true);}
        else if(!host.Active){MessageBox.Show(UiText.Text("Ative o acesso na aba Início antes de ativar os avisos."),"Ponte");}
        else await monitor.Enable(true);
        RefreshState();
    }
    /// <summary>
    /// Saves the alert application list and text option, keeping the monitor's ResumeOnAccess flag.
    /// </summary>
    private void SaveSelection(object sender,EventArgs e) {
        // Lines are trimmed, blanks dropped and duplicates removed regardless of case. "Teams", "
        // teams " and an empty line give ["Teams"].
        var apps=appNames.Lines.Select(s=>s.Trim()).Where(s=>s.Length>0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if(apps.Length==0){feedback.Text=UiText.Text("Inclua pelo menos um programa.");return;}
        var next=new AlertSettings{Apps=apps,IncludeText=includeText.Checked,ResumeOnAccess=monitor.Settings.ResumeOnAccess};
        try{
            // The file is saved before the monitor is updated, so a write failure leaves the
            // monitor on its previous settings.
            next.Save(settingsPath);monitor.Settings=next;feedback.Text=UiText.Text("Seleção salva. Vale para os próximos avisos.");RefreshState();
        }catch{feedback.Text=UiText.Text("Não foi possível salvar. Tente novamente.");}
    }
    /// <summary>
    /// Runs the Tailscale query on a worker thread and stores any discovered address in
    /// savedAddress. It writes status only on pages 2 and 5, the ones whose networkStatus and
    /// address fields this lookup fills.
    /// </summary>
    private async Task FindAddress() {
        // A second call during a lookup returns at once. In that case FindQrAddress's refresh runs
        // with the address unchanged.
        if(querying)return;
        querying=true;
        if(findAddress!=null)findAddress.Enabled=false;
        if(networkStatus!=null)networkStatus.Text=UiText.Text("Consultando o Tailscale…");
        try{
            string discovered=ConnectionAddress.FromServeStatus(await Task.Run(()=>ReadServeStatus()));
            if(discovered!=null){
                savedAddress=discovered;
                // The page may have changed during the await. savedAddress is kept anyway, and the
                // fields are updated only if an address page is showing.
                if(!IsDisposed&&(currentPage==2||currentPage==5)){
                    if(address!=null)address.Text=savedAddress;
                    if(networkStatus!=null)networkStatus.Text=UiText.Text("Endereço encontrado. Compartilhe com o dispositivo cliente.");
                }
            }else if(!IsDisposed){
                if(currentPage==2||currentPage==5){
                    if(networkStatus!=null)networkStatus.Text=UiText.Text("Endereço não encontrado. Confira o Tailscale em Configurações.");
                }
            }
        }catch(Exception error){
            if(!IsDisposed){if(currentPage==2||currentPage==5){if(networkStatus!=null)networkStatus.Text=error.Message;}}
        }finally{
            querying=false;
            if(!IsDisposed && findAddress!=null)findAddress.Enabled=true;
        }
    }
    /// <summary>
    /// Runs "tailscale serve status" from the default Program Files location and returns its
    /// standard output. A missing executable, an 8-second timeout or a non-zero exit code throws
    /// with a localized message.
    /// </summary>
    private static string ReadServeStatus() {
        var executable=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"Tailscale","tailscale.exe");
        if(!File.Exists(executable))throw new Exception(UiText.Text("Instale e conecte o Tailscale neste PC."));
        using(var process=new System.Diagnostics.Process{StartInfo=new System.Diagnostics.ProcessStartInfo(executable,"serve status"){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true}}){
            // Both pipes are read asynchronously before waiting. A child that fills an unread
            // output buffer can block and never exit.
            process.Start();var output=process.StandardOutput.ReadToEndAsync();var error=process.StandardError.ReadToEndAsync();
            // On timeout the process is killed and errors from Kill are ignored, since the lookup
            // has already failed.
            if(!process.WaitForExit(8000)){try{process.Kill();}catch{}throw new Exception(UiText.Text("O Tailscale não respondeu. Verifique a conexão."));}
            if(process.ExitCode!=0)throw new Exception(UiText.Text("Não foi possível consultar o Tailscale. Verifique se está conectado."));
            Task.WaitAll(output,error);return output.Result;
        }
    }
    private void ShowSetup(object sender,EventArgs e) {
        using(var dialog=new Form{Text=UiText.Text("Configurar Tailscale"),ClientSize=new Size(S(640),S(320)),AutoScaleMode=AutoScaleMode.None,StartPosition=FormStartPosition.CenterParent,BackColor=Paper,Font=Font,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false}) {
            LabelOn(dialog,UiText.Text("Preparar o endereço do Ponte"),24,22,595,38,19,Ink,FontStyle.Bold);
            LabelOn(dialog,UiText.Text("Com o Tailscale conectado e o acesso do Ponte ativo, execute este comando\nno PowerShell do Windows. Depois clique em Encontrar endereço."),24,74,595,55,10,Muted);
            // Exposes local port 47831, which host.Start is given, as HTTPS on 8443 through
            // Tailscale, running in the background.
            var command="& 'C:\\Program Files\\Tailscale\\tailscale.exe' serve --bg --https=8443 http://127.0.0.1:47831"; 
            Field(dialog,command,24,140,590,68,true);
            ButtonOn(dialog,UiText.Text("Copiar comando"),24,227,180,41,(s,ev)=>Clipboard.SetText(command),true);
            ButtonOn(dialog,UiText.Text("Concluir"),434,227,180,41,(s,ev)=>dialog.Close(),false);
            dialog.ShowDialog(this);
        }
    }

    /// <summary>
    /// Updates only the controls the current page created, found through their non-null fields,
    /// from the live host and monitor state. It also redraws any QR, which can appear or disappear
    /// as the code expires.
    /// </summary>
    private void RefreshState() {
        if(IsDisposed)return;
        if(qr != null && !qr.IsDisposed)qr.RefreshQr();
        bool active=host.Active;
        // inviteCode, createInvite, copyInvite and revokeInvite are all created on page 3, so
        // checking one is enough for the others.
        if(inviteCode!=null){
            bool invitation=host.InvitationEnabled;
            inviteCode.Text=invitation?host.InvitationCode:UiText.Text("Nenhum convite ativo");
            createInvite.Text=invitation?UiText.Text("Substituir convite"):UiText.Text("Criar convite");
            copyInvite.Enabled=revokeInvite.Enabled=invitation;
            inviteStatus.Text=invitation?(active?UiText.Text("Convite ativo: pode ser usado para vários pareamentos.\nRevogar ou substituir cancela também os acessos obtidos por ele."):UiText.Text("Convite salvo. O acesso está pausado.\nPara conectar, ative o acesso na aba Início.")):UiText.Text("Desativado. Crie apenas se precisar de acesso reutilizável.\nUse Conectar um dispositivo no Início para gerar um código temporário.");
        }

        accessPill.Text=active?UiText.Text("ACESSO ATIVO"):UiText.Text("PAUSADO");
        accessPill.BackColor=active?Mint:Color.FromArgb(230,235,229);
        accessPill.ForeColor=active?Accent:Muted;
        // connectDevice exists only on page 0, which also creates toggle. There, the separate
        // toggle button is shown only while access is on, since connectDevice itself activates
        // access.
        if(connectDevice!=null){connectDevice.Text=active?UiText.Text("Conectar um dispositivo"):UiText.Text("Ativar acesso");toggle.Visible=active;}
        if(toggle!=null)toggle.Text=active?UiText.Text("Pausar acesso"):UiText.Text("Ativar acesso");
        if(status!=null)status.Text=UiText.Text(lastHostStatus);
        if(code!=null){
            // A code counts as valid only while hosting is on, a code exists, and it has not
            // expired. The same test gates the page-5 QR in CurrentQr.
            var raw=host.Code;bool valid=active&&raw!=null&&host.PairingExpires>DateTime.UtcNow;
            // A valid code is shown as four 4-character groups separated by two spaces, taken from
            // positions 0, 4, 8 and 12. A null code while active reads as "device paired".
            code.Text=valid?string.Join("  ",Enumerable.Range(0,4).Select(i=>raw.Substring(i*4,4))):(active?(raw==null?UiText.Text("Dispositivo pareado"):UiText.Text("Código expirado")):UiText.Text("Ative o acesso"));
            copyCode.Enabled=valid;newCode.Enabled=active;
            // The remaining minutes round up. With 90 seconds left the hint says 2 min, and
            // negative results are floored at 0.
            codeHint.Text=valid?UiText.Text("Válido por ")+Math.Max(0,(int)Math.Ceiling((host.PairingExpires-DateTime.UtcNow).TotalMinutes))+UiText.Text(" min · uso único"):(active?UiText.Text("Gere um novo código para adicionar outro dispositivo."):UiText.Text("Ative o acesso para gerar o código."));
        }
        if(devices!=null)devices.Text=host.DeviceCount+UiText.Text(" dispositivo(s) pareado(s)");
        if(summaryAlerts!=null){
            summaryAlerts.Text=monitor.Enabled?UiText.Text("Ativos · acompanhando seus programas"):monitor.Starting?UiText.Text("Verificando permissão dos avisos…"):(!active&&monitor.Settings.ResumeOnAccess?UiText.Text("Aguardando ativação do acesso"):UiText.Text("Pausados · ative para receber no celular"));
            summaryAlerts.ForeColor=monitor.Enabled?Accent:Muted;
        }
        if(selectionLabel!=null)selectionLabel.Text=string.Join("  ·  ",monitor.Settings.Apps);
        if(alertStatus!=null)alertStatus.Text=UiText.Text(lastAlertStatus);
        if(alertToggle!=null)alertToggle.Text=(monitor.Enabled||monitor.Starting||(!active&&monitor.Settings.ResumeOnAccess))?UiText.Text("Pausar avisos"):UiText.Text("Ativar avisos");
    }
    /// <summary>
    /// Marks the desktop locked and calls Release on lock or logoff, and clears the lock on unlock
    /// or logon. Other session reasons change nothing.
    /// </summary>
    private void SessionChanged(object sender,SessionSwitchEventArgs e) {
        if(e.Reason==SessionSwitchReason.SessionLock||e.Reason==SessionSwitchReason.SessionLogoff){
            desktop.Locked=true;
            desktop.Release();
        }
        if(e.Reason==SessionSwitchReason.SessionUnlock||e.Reason==SessionSwitchReason.SessionLogon)desktop.Locked=false;
    }
    /// <summary>
    /// Starts the lookup from ShowPage without blocking it, then refreshes so the QR appears once
    /// an address is known.
    /// </summary>
    private async void FindQrAddress() {
        await FindAddress();
        if(!IsDisposed)RefreshState();
    }
    /// <summary>
    /// Adds a QR card drawn from source and stores it in qr, which makes RefreshState redraw it.
    /// </summary>
    private void AddQr(Func<QrData> source) {
        var panel=AddCard(238);
        LabelOn(panel,UiText.Text("QR Code da conexão"),24,12,440,26,12,Ink,FontStyle.Bold);
        qr=new QrPanel(source, layoutScale){Left=S(24),Top=S(50),Width=panel.Width-S(48),Height=S(180),Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right};
        panel.Controls.Add(qr);
        qr.RefreshQr();
    }
    /// <summary>
    /// Builds QR data for kind 0 (temporary code, page 5) or kind 3 (reusable invite, page 3), or
    /// returns null when there is nothing to share yet. Any other kind pairs the address with an
    /// empty code.
    /// </summary>
    private QrData CurrentQr(int kind) {
        if(string.IsNullOrWhiteSpace(savedAddress))return null;
        string invite="";
        if(kind==0){if(!host.Active||host.Code==null||host.PairingExpires<=DateTime.UtcNow)return null;invite=host.Code;}
        if(kind==3){if(!host.InvitationEnabled)return null;invite=host.InvitationCode;}
        return QrData.Create(savedAddress,Environment.MachineName,invite);
    }
} }
