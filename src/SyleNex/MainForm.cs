/*
 * Hosts a Docker-based web app inside a WinForms window. While a splash panel shows progress, the
 * form checks a local license file, starts the Docker engine if needed, and brings up a fixed
 * compose project. It then waits for the app on localhost:8000, adjusts it inside its containers,
 * and fades into a WebView2 control pointed at that address. The Shown event starts
 * StartupSequence, and any failure ends in ShowError, whose retry button runs the whole sequence
 * again. An injected script and navigation handlers rename the pages and keep the browser off the
 * app's settings pages, while window bounds persist to a file in the per-user install folder,
 * minimizing hides to the tray, and closing stops the containers only when this run started them.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace SyleNex;

public class MainForm : Form
{
    /// <summary>
    /// These UI fields are assigned by the Build methods the constructor calls, which is why they
    /// start as null-forgiving; the constructor wires the event handlers that read them only after
    /// those calls.
    /// </summary>
    private Microsoft.Web.WebView2.WinForms.WebView2 _webView = null!;
    private Panel _splash = null!;
    private Label _statusLabel = null!;
    private Label _stepLabel = null!;
    private SmoothProgressBar _progressBar = null!;
    private NavLoadingBar _navBar = null!;
    private NotifyIcon _trayIcon = null!;
    /// <summary>
    /// Per-user folder under LocalApplicationData that holds the window state file, the license
    /// file, the branding marker, the WebView2 profile and, when present, the compose files, icon
    /// and logo.
    /// </summary>
    private readonly string _installDir;
    private Button _retryBtn = null!;
    /// <summary>
    /// Set by ExitApp before it closes the app; OnFormClosing then lets the close go through
    /// instead of cancelling it, and SaveWindowState stops writing bounds while the window is being
    /// torn down.
    /// </summary>
    private bool _isExiting;
    /// <summary>
    /// True only when StartupSequence found the compose project not fully running and ran "up -d"
    /// itself; ExitApp reads it to decide whether to stop the containers. Once set, a retry never
    /// clears it.
    /// </summary>
    private bool _containersStartedByUs;
    /// <summary>
    /// While true, SaveWindowState returns at once, so bounds that RestoreWindowState is still
    /// applying are not written back to the state file half-finished.
    /// </summary>
    private bool _skipStateSave;

    /// <summary>
    /// Base address used for the readiness poll, the first WebView2 page, the redirect away from
    /// blocked settings pages, the error page's retry link and the REST calls in
    /// ConfigureWebODMBranding.
    /// </summary>
    private const string AppUrl = "http://localhost:8000";
    /// <summary>
    /// Both timeouts are in seconds and go to WaitForWithProgress, which checks every 4 seconds;
    /// 180 gives 45 checks inside the loop plus one final check after it ends.
    /// </summary>
    private const int DockerTimeoutSec = 180;
    private const int WebAppTimeoutSec = 180;

    /// <summary>
    /// JavaScript that WebView2 runs at the start of every document. It adds a style sheet that
    /// hides logos, footers and some links and paints a replacement brand name with CSS
    /// pseudo-elements, then swaps the favicon. It walks text nodes and the alt, title and
    /// placeholder attributes to replace the app's name strings, rewrites matching panels, the
    /// about page and the settings pages, and repeats this through a MutationObserver on added
    /// nodes and a 2-second timer, because client-side re-rendering can restore the replaced text.
    /// </summary>
    private const string BrandingScript = @"
(function(){
    var B='MelleNex Drone';
    var css=document.createElement('style');
    css.textContent=[
        /* === AGGRESSIVELY HIDE ALL WEBODM BRANDING === */

        /* Hide every logo image and SVG across the entire UI — nuclear approach */
        'img[src*=""logo""], img[src*=""webodm""], img[src*=""brand""],',
        'img[alt*=""WebODM""], img[alt*=""webodm""],',
        'svg.logo, .logo svg, .logo img,',
        'a.navbar-brand img, a.navbar-brand svg,',
        '.sidebar-brand img, .sidebar-brand svg,',
        '.login-container .logo, .brand-logo,',
        '.navbar-brand img, .navbar img,',
        'header img, .main-logo, #logo, .app-logo,',
        '[class*=""brand""] img, [class*=""brand""] svg,',
        /* Welcome/setup page specific */
        '.navbar-header img, .navbar-header svg,',
        '.navbar-fixed-top img, .navbar-fixed-top svg,',
        'nav img[src*=""logo""], nav svg,',
        'nav .navbar-brand img, nav .navbar-brand svg',
        '{ display:none!important; width:0!important; height:0!important; overflow:hidden!important; visibility:hidden!important }',

        /* Remove all WebODM text references from the UI */
        '.sidebar-brand, a.navbar-brand {',
        '  font-size:0!important; color:transparent!important; text-indent:0!important;',
        '  text-decoration:none!important;',
        '  display:flex!important; align-items:center!important;',
        '  min-height:40px!important; position:relative!important;',
        '  padding-left:12px!important',
        '}',

        /* Show MelleNex diamond icon before brand name */
        '.sidebar-brand::before, a.navbar-brand::before {',
        '  content:""""!important;',
        '  display:inline-block!important; width:28px!important; height:28px!important;',
        '  background-image:url(""data:image/svg+xml,%3Csvg xmlns=%27http://www.w3.org/2000/svg%27 viewBox=%270 0 100 100%27%3E%3Cg transform=%27translate(50,50) rotate(45)%27%3E%3Crect x=%27-40%27 y=%27-40%27 width=%2718%27 height=%2718%27 rx=%272%27 fill=%27%230f172a%27/%3E%3Crect x=%27-20%27 y=%27-40%27 width=%2718%27 height=%2718%27 rx=%272%27 fill=%27%230f172a%27/%3E%3Crect x=%270%27 y=%27-40%27 width=%2718%27 height=%2718%27 rx=%272%27 fill=%27%230f172a%27/%3E%3Crect x=%27-40%27 y=%27-20%27 width=%2718%27 height=%2718%27 rx=%272%27 fill=%27%230f172a%27/%3E%3Crect x=%27-20%27 y=%27-20%27 width=%2718%27 height=%2718%27 rx=%272%27 fill=%27%231a3a1a%27/%3E%3Crect x=%270%27 y=%27-20%27 width=%2718%27 height=%2718%27 rx=%272%27 fill=%27%230f172a%27/%3E%3Crect x=%27-40%27 y=%270%27 width=%2718%27 height=%2718%27 rx=%272%27 fill=%27%230f172a%27/%3E%3Crect x=%27-20%27 y=%270%27 width=%2718%27 height=%2718%27 rx=%272%27 fill=%27%231a3a1a%27/%3E%3Crect x=%270%27 y=%270%27 width=%2718%27 height=%2718%27 rx=%272%27 fill=%27%230f172a%27/%3E%3Ccircle cx=%270%27 cy=%270%27 r=%276%27 fill=%27white%27/%3E%3C/g%3E%3C/svg%3E"")!important;',
        '  background-size:contain!important; background-repeat:no-repeat!important;',
        '  margin-right:8px!important; flex-shrink:0!important;',
        '  position:relative!important; top:0!important; left:0!important;',
        '  transform:none!important',
        '}',

        /* Show MelleNex Drone text in place of the brand */
        '.sidebar-brand::after, a.navbar-brand::after {',
        '  content:""MelleNex Drone""!important;',
        '  font-size:16px!important; font-weight:700!important;',
        '  color:#0f172a!important; text-indent:0!important;',
        '  letter-spacing:0.3px!important;',
        '  position:relative!important; left:0!important; top:0!important;',
        '  transform:none!important',
        '}',

        /* Buttons — corporate blue */
        '.btn-primary,.btn-default[type=submit]{ background:#2563eb!important; border-color:#2563eb!important; color:#fff!important }',
        '.btn-primary:hover,.btn-default[type=submit]:hover{ background:#1d4ed8!important }',

        /* Top navbar — dark slate to match MelleNex website */
        '.navbar-default,.navbar{ background:#0f172a!important; border-color:#1e293b!important }',
        '.navbar-default .navbar-nav>li>a,.navbar .navbar-nav>li>a{ color:#e2e8f0!important }',
        '.navbar-default .navbar-nav>li>a:hover,.navbar .navbar-nav>li>a:hover{ color:#fff!important }',

        /* On dark navbar, brand text and icon should be light */
        '.navbar .navbar-brand::after, .navbar a.navbar-brand::after {',
        '  color:#f8fafc!important',
        '}',
        '.navbar .navbar-brand::before, .navbar a.navbar-brand::before {',
        '  filter:invert(1) brightness(2)!important',
        '}',

        /* === App name text — WebODM uses a.navbar-link > p.navbar-text === */
        'a.navbar-link, a.navbar-link p, .navbar-text, p.navbar-text {',
        '  font-size:0!important; color:transparent!important;',
        '  overflow:hidden!important; line-height:0!important',
        '}',
        'a.navbar-link { position:relative!important; display:inline-block!important }',
        'a.navbar-link::after {',
        '  content:""MelleNex Drone""!important;',
        '  font-size:14px!important; font-weight:700!important;',
        '  color:#f8fafc!important; letter-spacing:0.3px!important;',
        '  line-height:normal!important',
        '}',

        /* Footer — completely hide */
        'footer,.footer,[class*=""footer""]{ display:none!important }',

        /* Hide powered-by, about page references */
        '[class*=""powered""],.powered-by,[class*=""about""] [class*=""webodm""]{ display:none!important }',

        /* Login page branding override */
        '.login-brand,.login-container h1,.login-container .brand{ font-size:0!important; color:transparent!important }',
        '.login-brand::after,.login-container h1::after,.login-container .brand::after{',
        '  font-size:28px!important; content:""MelleNex Drone""; color:#0f172a!important; font-weight:700!important;',
        '  display:block!important',
        '}',

        /* === WELCOME / FIRST-RUN SETUP PAGE === */
        /* Top header bar on welcome page */
        '.navbar-fixed-top, .navbar-default.navbar-fixed-top,',
        '.navbar-default, .navbar, nav.navbar {',
        '  background:#0f172a!important; border-color:#1e293b!important',
        '}',
        /* Nuclear hide ALL images/SVGs inside any navbar anywhere */
        'nav img, nav svg, .navbar img, .navbar svg,',
        '.navbar-header img, .navbar-header svg,',
        '.navbar-fixed-top img, .navbar-fixed-top svg,',
        '.navbar-brand img, .navbar-brand svg,',
        'a.navbar-brand img, a.navbar-brand svg,',
        '.navbar-brand > img, .navbar-brand > svg,',
        'img[src*=""logo""], img[src*=""webodm""]',
        '{ display:none!important; width:0!important; height:0!important; visibility:hidden!important }',
        '.navbar-fixed-top .navbar-brand,',
        '.navbar-fixed-top a.navbar-brand,',
        'nav .navbar-brand, nav a.navbar-brand,',
        '.navbar .navbar-brand, .navbar a.navbar-brand {',
        '  font-size:0!important; color:transparent!important;',
        '  display:flex!important; align-items:center!important;',
        '  min-height:40px!important; padding-left:12px!important',
        '}',
        '.navbar-fixed-top .navbar-brand::after,',
        '.navbar-fixed-top a.navbar-brand::after,',
        'nav .navbar-brand::after, nav a.navbar-brand::after,',
        '.navbar .navbar-brand::after, .navbar a.navbar-brand::after {',
        '  content:""MelleNex Drone""!important;',
        '  font-size:16px!important; font-weight:700!important;',
        '  color:#f8fafc!important; letter-spacing:0.3px!important',
        '}',
        'nav .navbar-brand::before, nav a.navbar-brand::before,',
        '.navbar .navbar-brand::before, .navbar a.navbar-brand::before {',
        '  filter:invert(1) brightness(2)!important',
        '}',
        /* Welcome page — hide the greeting emoji */
        '.container h2 img[src*=""emoji""], .container h2 img { display:none!important }',
        /* Welcome page body text — replace WebODM */
        '.container .lead, .container p { }',
        /* Auto-login redirect: if the boot page appears, redirect to dashboard */
        

        /* === COMPLETELY BLOCK ADMIN SETTINGS PAGES === */
        'body[data-ds-block-admin] #content,',
        'body[data-ds-block-admin] .content,',
        'body[data-ds-block-admin] main {',
        '  visibility:hidden!important',
        '}',

        /* Link colors */
        'a{ color:#2563eb }',
        'a:hover{ color:#1d4ed8 }',

        /* Selection color */
        '::selection{ background:#2563eb; color:#fff }',

        /* === LIGHTNING PANEL — hide webodm.net references === */
        '#lightning-panel .card-body > p:first-of-type,',
        '#lightning-panel .card-body > p:nth-of-type(2),',
        '#lightning-panel a[href*=""webodm.net""],',
        '#lightning-panel a[href*=""register""],',
        '#lightning-panel form',
        '{ display:none!important }',

        /* === ADMIN: hide Značka (Brand) menu item === */
        '.sidebar a[href*=""/admin/app/setting/""],',
        '.sidebar a[href*=""/admin/app/theme/""],',
        'a[href*=""/admin/app/setting/""],',
        'a[href*=""/admin/app/theme/""]',
        '{ display:none!important }',

        /* === Hide webodm.net links everywhere === */
        'a[href*=""webodm.net""], a[href*=""webodm.org""]',
        '{ pointer-events:none!important; color:inherit!important; text-decoration:none!important }',

        /* === About / O software page — hide WebODM version info === */
        '.about-page, #about-page, [class*=""about""] img[src*=""logo""]',
        '{ display:none!important }',

    ].join('\n');
    document.head.appendChild(css);

    /* replace favicon with MelleNex diamond icon */
    var fl=document.querySelector('link[rel=""icon""]');
    if(fl) fl.href='data:image/svg+xml,%3Csvg xmlns=%22http://www.w3.org/2000/svg%22 viewBox=%220 0 100 100%22%3E%3Crect width=%22100%22 height=%22100%22 rx=%2216%22 fill=%22%230f172a%22/%3E%3Cg transform=%22translate(50,50) rotate(45)%22%3E%3Crect x=%22-30%22 y=%22-30%22 width=%2218%22 height=%2218%22 rx=%222%22 fill=%22%23e2e8f0%22/%3E%3Crect x=%22-10%22 y=%22-30%22 width=%2218%22 height=%2218%22 rx=%222%22 fill=%22%23e2e8f0%22/%3E%3Crect x=%22-30%22 y=%22-10%22 width=%2218%22 height=%2218%22 rx=%222%22 fill=%22%23e2e8f0%22/%3E%3Crect x=%22-10%22 y=%22-10%22 width=%2218%22 height=%2218%22 rx=%222%22 fill=%22%232d5a2d%22/%3E%3Ccircle cx=%220%22 cy=%220%22 r=%225%22 fill=%22%230f172a%22/%3E%3C/g%3E%3C/svg%3E';

    function fix(n){
        if(n.nodeType===3){
            if(n.textContent.indexOf('WebODM')>=0)
                n.textContent=n.textContent.replace(/WebODM/g,B);
            if(n.textContent.indexOf('webodm.net')>=0)
                n.textContent=n.textContent.replace(/webodm\.net/g,'mellenex.example');
            if(n.textContent.indexOf('OpenSfM')>=0)
                n.textContent=n.textContent.replace(/OpenSfM Quality Report/g,B).replace(/OpenSfM/g,B);
            if(n.textContent.indexOf('OpenDroneMap')>=0)
                n.textContent=n.textContent.replace(/OpenDroneMap/g,B);
        }else if(n.nodeType===1){
            if(n.alt&&n.alt.indexOf('WebODM')>=0) n.alt=n.alt.replace(/WebODM/g,B);
            if(n.title&&n.title.indexOf('WebODM')>=0) n.title=n.title.replace(/WebODM/g,B);
            if(n.placeholder&&n.placeholder.indexOf('WebODM')>=0) n.placeholder=n.placeholder.replace(/WebODM/g,B);
            if(n.href&&n.href.indexOf('webodm.net')>=0) n.href='mailto:info@mellenex.example';
            for(var c=n.firstChild;c;c=c.nextSibling) fix(c);
        }
    }
    function fixLightning(){
        /* Replace Lightning panel content with MelleNex contact info */
        var panels=document.querySelectorAll('.card, .panel, [class*=""lightning""], #lightning-panel');
        panels.forEach(function(p){
            var txt=p.textContent||'';
            if(txt.indexOf('webodm.net')>=0 || txt.indexOf('Lightning')>=0 && txt.indexOf('cloud')>=0){
                var body=p.querySelector('.card-body,.panel-body');
                if(body){
                    body.innerHTML='<div style=""padding:20px;text-align:center;color:#334155;font-family:Segoe UI,sans-serif"">'
                        +'<h4 style=""color:#2563eb;margin-bottom:12px"">⚡ Cloudové zpracování</h4>'
                        +'<p style=""margin-bottom:16px"">Pro rychlejší zpracování velkých datasetů na výkonných serverech kontaktujte:</p>'
                        +'<a href=""mailto:info@mellenex.example"" style=""font-size:18px;font-weight:600;color:#2563eb"">info@mellenex.example</a>'
                        +'<p style=""margin-top:8px;color:#94a3b8;font-size:13px"">Odpovíme do 24 hodin</p>'
                        +'</div>';
                }
            }
        });
    }
    function fixAll(){
        if(document.body) fix(document.body);
        fixLightning();
        /* Block admin brand/theme settings — redirect to dashboard */
        if(location.pathname.indexOf('/admin/app/setting/')>=0 || location.pathname.indexOf('/admin/app/theme/')>=0){
            document.body.setAttribute('data-ds-block-admin','1');
            var main=document.querySelector('#content, .content, main, [role=""main""]');
            if(main){
                main.innerHTML='<div style=""padding:40px;text-align:center;color:#64748b;font-family:Segoe UI,sans-serif""><h3>Toto nastavení není dostupné.</h3><p style=""margin-top:12px""><a href=""/"" style=""color:#2563eb"">Zpět na úvodní stranu</a></p></div>';
                main.style.visibility='visible';
            }
        }
        /* About / O software page — replace content */
        if(location.pathname.indexOf('/about')>=0){
            var aboutMain=document.querySelector('#page-wrapper, #content, .content, main');
            if(aboutMain && aboutMain.innerHTML.indexOf('MelleNex Drone v1.0')<0){
                aboutMain.innerHTML='<div style=""padding:40px;font-family:Segoe UI,sans-serif;color:#334155"">'
                    +'<h2 style=""color:#2563eb;margin-bottom:16px"">MelleNex Drone v1.0</h2>'
                    +'<p style=""margin-bottom:8px"">Zpracov\u00e1n\u00ed leteck\u00fdch sn\u00edmk\u016f a fotografi\u00ed z dronu</p>'
                    +'<p style=""margin-bottom:16px;color:#94a3b8"">Postaveno na open-source technologii OpenDroneMap (AGPL-3.0)</p>'
                    +'<p><a href=""https://www.mellenex.example"" style=""color:#2563eb"">www.mellenex.example</a> &middot; '
                    +'<a href=""mailto:info@mellenex.example"" style=""color:#2563eb"">info@mellenex.example</a></p>'
                    +'</div>';
            }
        }
        /* Welcome / first-time setup page — replace all visible WebODM text */
        var allEls=document.querySelectorAll('h1,h2,h3,h4,p,span,label,a,button,li,td,th,div');
        allEls.forEach(function(el){
            for(var c=el.firstChild;c;c=c.nextSibling){
                if(c.nodeType===3 && c.textContent.indexOf('WebODM')>=0)
                    c.textContent=c.textContent.replace(/WebODM/g,B);
            }
        });
        if(document.title.indexOf('WebODM')>=0)
            document.title=document.title.replace(/WebODM/g,B);
    }
    fixAll();
    new MutationObserver(function(ms){
        for(var i=0;i<ms.length;i++)
            for(var j=0;j<ms[i].addedNodes.length;j++)
                fix(ms[i].addedNodes[j]);
        fixLightning();
        if(document.title.indexOf('WebODM')>=0)
            document.title=document.title.replace(/WebODM/g,B);
    }).observe(document.documentElement,{childList:true,subtree:true,characterData:true});
    /* Periodic fallback — catch anything React re-renders */
    setInterval(fixAll, 2000);
})();";

    public MainForm()
    {
        // Every file this form reads or writes at runtime is resolved against this folder, so it
        // is created before RestoreWindowState tries to load saved bounds from it.
        _installDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyleNex");
        Directory.CreateDirectory(_installDir);

        Text = "MelleNex Drone";
        MinimumSize = new Size(900, 650);
        BackColor = Color.FromArgb(248, 250, 252);
        DoubleBuffered = true;

        // This runs before any Move or Resize handler is attached, so setting Size and Location
        // here cannot trigger a save, and the form opens at the saved position instead of jumping
        // after it is shown.
        RestoreWindowState();

        // Icon
        string? iconPath = FindIcon();
        // The icon has to be set before BuildTray, because the tray icon copies the form's Icon
        // property at creation; with no icon file found, both keep the default form icon.
        if (iconPath != null) Icon = new Icon(iconPath);

        // The order matters for z-order: the splash is added first, the web view second and then
        // the splash is brought back in front, and the nav strip comes last and is brought to the
        // very front.
        BuildSplash();
        BuildWebView();
        BuildNavBar();
        BuildTray();

        // Every move and every resize rewrites the state file through SaveWindowState, so the last
        // bounds before exit are the ones restored on the next start.
        Move += (_, _) => SaveWindowState();
        Resize += (_, _) =>
        {
            SaveWindowState();
            // Minimizing sends the window to the tray; RestoreFromTray brings it back (while the
            // icon shows, the window is already there).
            if (WindowState == FormWindowState.Minimized && !_trayIcon.Visible) { Hide(); _trayIcon.Visible = true; }
        };
        FormClosing += OnFormClosing;
        // Startup waits until the form is visible so the splash is painted before the first await;
        // StartupSequence catches its own exceptions and reports them through ShowError.
        Shown += async (_, _) => await StartupSequence();
    }

    // ═══════════════════════════════════════════
    //  UI BUILDING
    // ═══════════════════════════════════════════

    private void BuildSplash()
    {
        // The splash fills the whole form and covers the hidden web view until FadeToContent swaps
        // their visibility.
        _splash = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(248, 250, 252) };

        string? logoPath = FindLogo();
        Control logoControl;

        if (logoPath != null)
        {
            var pb = new PictureBox
            {
                Size = new Size(350, 77),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent
            };
            // A logo file that exists but cannot be decoded is ignored, which leaves an empty
            // 350×77 picture box in the logo slot.
            try { pb.Image = Image.FromFile(logoPath); } catch { }
            logoControl = pb;
        }
        else
        {
            logoControl = new Label
            {
                Text = "MelleNex Drone",
                Font = new Font("Segoe UI", 36f, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42),
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Size = new Size(500, 60)
            };
        }

        var subtitle = new Label
        {
            Text = "Zpracování leteckých snímků a fotografií",
            Font = new Font("Segoe UI", 14f),
            ForeColor = Color.FromArgb(100, 116, 139),
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Size = new Size(500, 30)
        };

        _stepLabel = new Label
        {
            Text = "",
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            ForeColor = Color.FromArgb(37, 99, 235),
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Size = new Size(500, 22)
        };

        _statusLabel = new Label
        {
            Text = "Spouštím...",
            Font = new Font("Segoe UI", 11f),
            ForeColor = Color.FromArgb(100, 116, 139),
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Size = new Size(500, 25)
        };

        // The bar starts indeterminate; StartupSequence switches it to a 0–100 value as soon as it
        // runs.
        _progressBar = new SmoothProgressBar
        {
            Size = new Size(400, 6),
            IsIndeterminate = true
        };

        var version = new Label
        {
            Text = "v1.0.0",
            Font = new Font("Segoe UI", 9f),
            ForeColor = Color.FromArgb(148, 163, 184),
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Size = new Size(500, 20)
        };

        _splash.Controls.AddRange([logoControl, subtitle, _stepLabel, _statusLabel, _progressBar, version]);

        // Controls are placed around a point 40 px above the panel centre, with 500 px labels
        // offset by 250 and the 400 px bar by 200. Example: a 900×650 panel gives cx 450 and cy
        // 285, so the subtitle lands at (200, 315) and the bar at (250, 425).
        _splash.Resize += (_, _) =>
        {
            int cx = _splash.Width / 2;
            int cy = _splash.Height / 2 - 40;
            logoControl.Location = new Point(cx - logoControl.Width / 2, cy - 60);
            subtitle.Location = new Point(cx - 250, cy + 30);
            _stepLabel.Location = new Point(cx - 250, cy + 80);
            _statusLabel.Location = new Point(cx - 250, cy + 105);
            _progressBar.Location = new Point(cx - 200, cy + 140);
            version.Location = new Point(cx - 250, cy + 165);
        };

        Controls.Add(_splash);
    }

    private void BuildWebView()
    {
        // The web view stays hidden until FadeToContent, and InitWebView2 sets its Source only
        // after the app has answered the readiness poll.
        _webView = new Microsoft.Web.WebView2.WinForms.WebView2
        {
            Dock = DockStyle.Fill,
            Visible = false
        };
        Controls.Add(_webView);
        _splash.BringToFront(); // splash on top initially
    }

    private void BuildTray()
    {
        // The tray icon stays hidden until the window is minimized; the Resize handler shows it
        // and RestoreFromTray hides it again.
        _trayIcon = new NotifyIcon
        {
            Text = "MelleNex Drone",
            Icon = Icon,
            Visible = false
        };

        var menu = new ContextMenuStrip();
        // Both the menu entry and a double-click on the icon bring the window back; "exit" goes
        // through ExitApp so containers started by this run are stopped.
        menu.Items.Add("Otevřít MelleNex Drone", null, (_, _) => RestoreFromTray());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Ukončit", null, (_, _) => ExitApp());

        _trayIcon.ContextMenuStrip = menu;
        _trayIcon.DoubleClick += (_, _) => RestoreFromTray();
    }

    // ═══════════════════════════════════════════
    //  WINDOW STATE PERSISTENCE
    // ═══════════════════════════════════════════

    private void RestoreWindowState()
    {
        _skipStateSave = true;
        // There are three cases. Maximized restores the normal bounds first and then maximizes. A
        // saved non-zero X or Y is applied as a manual position. Both zero falls back to centring,
        // so a window really saved at (0, 0) reopens centred.
        var d = WindowStateData.Load(_installDir);

        if (d.Max)
        {
            Size = new Size(d.W, d.H);
            StartPosition = FormStartPosition.Manual;
            Location = new Point(d.X, d.Y);
            WindowState = FormWindowState.Maximized;
        }
        else if (d.X != 0 || d.Y != 0)
        {
            Size = new Size(d.W, d.H);
            StartPosition = FormStartPosition.Manual;
            Location = new Point(d.X, d.Y);
        }
        else
        {
            Size = new Size(d.W, d.H);
            StartPosition = FormStartPosition.CenterScreen;
        }
        _skipStateSave = false;
    }

    private void SaveWindowState()
    {
        // Minimized bounds are never saved, so hiding to the tray does not overwrite the last real
        // position.
        if (_skipStateSave || _isExiting || WindowState == FormWindowState.Minimized) return;

        var d = new WindowStateData();
        // For a maximized window, RestoreBounds is stored instead of the screen-filling bounds, so
        // un-maximizing after the next start returns to the earlier normal size.
        if (WindowState == FormWindowState.Maximized)
        {
            d.Max = true;
            d.X = RestoreBounds.X;
            d.Y = RestoreBounds.Y;
            d.W = RestoreBounds.Width;
            d.H = RestoreBounds.Height;
        }
        else if (WindowState == FormWindowState.Normal)
        {
            d.X = Location.X;
            d.Y = Location.Y;
            d.W = Size.Width;
            d.H = Size.Height;
        }
        // A window state that is neither maximized nor normal would reach this line with the
        // WindowStateData defaults, but the minimized case already returned above.
        d.Save(_installDir);
    }

    private void BuildNavBar()
    {
        // A 3 px strip docked to the top; the NavigationStarting and NavigationCompleted handlers
        // in InitWebView2 start and stop it.
        _navBar = new NavLoadingBar { Dock = DockStyle.Top, Height = 3 };
        Controls.Add(_navBar);
        // It is brought to the front last so the strip stays above both the splash and the filled
        // web view.
        _navBar.BringToFront();
    }

    // ═══════════════════════════════════════════
    //  FIND RESOURCES
    // ═══════════════════════════════════════════

    private string? FindIcon()
    {
        // The first existing path wins: the install folder, then the executable's folder, then its
        // parent. Copying a file into the install folder therefore overrides the one shipped next
        // to the executable.
        foreach (var p in new[]
        {
            Path.Combine(_installDir, "mellenex.ico"),
            Path.Combine(AppContext.BaseDirectory, "mellenex.ico"),
            Path.Combine(AppContext.BaseDirectory, "..", "mellenex.ico")
        })
        {
            if (File.Exists(p)) return p;
        }
        return null;
    }

    private string? FindLogo()
    {
        // Same search order as FindIcon; null makes BuildSplash draw the brand name as text
        // instead.
        foreach (var p in new[]
        {
            Path.Combine(_installDir, "mellenex-logo.png"),
            Path.Combine(AppContext.BaseDirectory, "mellenex-logo.png"),
            Path.Combine(AppContext.BaseDirectory, "..", "mellenex-logo.png")
        })
        {
            if (File.Exists(p)) return p;
        }
        return null;
    }

    // ═══════════════════════════════════════════
    //  LICENSE VALIDATION
    // ═══════════════════════════════════════════

    private static string GetHwid()
    {
        // Builds a machine fingerprint from the processor IDs and the serial number of disk index
        // 0. Any WMI failure returns the literal "unknown" instead of throwing.
        try
        {
            var sb = new StringBuilder();
            using (var s1 = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
                foreach (var mo in s1.Get()) sb.Append(mo["ProcessorId"]);
            using (var s2 = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_DiskDrive WHERE Index=0"))
                foreach (var mo in s2.Get()) sb.Append(mo["SerialNumber"]?.ToString()?.Trim());
            // SHA-256 yields 32 bytes, which is 64 hex characters; the first 32 characters (16
            // bytes) are kept and lower-cased, so the value sent to the server is always 32 hex
            // digits.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())))[..32].ToLowerInvariant();
        }
        catch { return "unknown"; }
    }

    private async Task<bool> CheckLicenseAsync()
    {
        // A missing license file fails the check without any network call.
        string licPath = Path.Combine(_installDir, ".license");
        if (!File.Exists(licPath)) return false;

        // The key is trimmed and upper-cased so case and stray whitespace in the file don't
        // matter. Read errors here are outside the try, so they reach StartupSequence's catch and
        // show an error.
        string key = (await File.ReadAllTextAsync(licPath)).Trim().ToUpperInvariant();
        // Keys shorter than 10 characters are rejected locally, before any request is made.
        if (string.IsNullOrEmpty(key) || key.Length < 10) return false;

        // Validate against the license server
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            // The request body carries the normalized key, the GetHwid fingerprint and the Windows
            // machine name as one JSON object.
            var payload = JsonSerializer.Serialize(new { key, hwid = GetHwid(), machine = Environment.MachineName });
            var content = new StringContent(payload, Encoding.UTF8, "application/json");
            var resp = await client.PostAsync("https://mellenex.example/api/license/validate", content);
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            // The HTTP status is not checked; only a JSON body whose "valid" property is true
            // counts as valid, and a body without that property returns false.
            return doc.RootElement.TryGetProperty("valid", out var v) && v.GetBoolean();
        }
        catch
        {
            return true; // lenient: if server unreachable, trust local
        }
    }

    // ═══════════════════════════════════════════
    //  STARTUP SEQUENCE
    // ═══════════════════════════════════════════

    private async Task StartupSequence()
    {
        try
        {
            // Each run, including a retry, starts the bar at 0 as a determinate bar. Step ranges:
            // Docker 5–33, containers 40–66, app 66–95, configuration 97, done 100.
            _progressBar.IsIndeterminate = false;
            _progressBar.Value = 0;

            // License check first
            SetStep("Ověřuji licenci...");
            SetStatus("Kontrola licence...");
            // An invalid license stops the sequence before Docker is touched; the retry button
            // then reads the license file again.
            bool licenseValid = await CheckLicenseAsync();
            if (!licenseValid)
            {
                ShowError("Neplatná nebo chybějící licence.\n\nZakupte licenci na www.mellenex.example/mellenex-drone\na znovu spusťte instalaci (INSTALUJ.bat).");
                return;
            }

            // ── STEP 1: Docker ──
            SetStep("KROK 1 / 3  —  Docker");
            SetStatus("Kontroluji Docker...");
            _progressBar.Value = 5;

            // "docker info" failing means the engine is not reachable, so the desktop app is
            // launched and polled for up to DockerTimeoutSec, filling the bar from 10 to 33.
            if (!await IsDockerRunning())
            {
                SetStatus("Spouštím Docker Desktop...");
                _progressBar.Value = 10;
                StartDockerDesktop();

                bool started = await WaitForWithProgress(IsDockerRunning, DockerTimeoutSec,
                    "Čekám na Docker", 10, 33);
                if (!started)
                {
                    ShowError("Docker Desktop se nepodařilo spustit.\n\nSpusťte Docker Desktop ručně a klikněte Zkusit znovu.");
                    return;
                }
            }
            // The bar jumps to 33 here whether Docker was already up or had to be started.
            _progressBar.Value = 33;
            SetStatus("Docker běží ✓");
            await Task.Delay(300);

            // ── STEP 2: Download & start containers ──
            SetStep("KROK 2 / 3  —  Kontejnery");

            // "Running" means every container of the project is up; a partly running project goes
            // through "up -d", which starts only the missing ones.
            bool alreadyRunning = await AreContainersRunning();
            if (alreadyRunning)
            {
                SetStatus("Kontejnery již běží ✓");
            }
            else
            {
                SetStatus("Stahuji a spouštím kontejnery...");
                // Set before compose starts, so ExitApp stops the containers even if the user
                // quits while images are still downloading.
                _containersStartedByUs = true;
                _progressBar.Value = 40;
                // The compose task is not awaited yet, so the loop below can move the bar and the
                // text every 3 seconds while images download.
                var composeTask = DockerCompose("up -d");
                int progressPoll = 40;
                while (!composeTask.IsCompleted)
                {
                    await Task.Delay(3000);
                    // The bar creeps one point per 3-second tick and stops at 63, leaving room for
                    // the jump to 66 once compose exits.
                    if (progressPoll < 63) progressPoll++;
                    _progressBar.Value = progressPoll;
                    // Ticks since compose started: under 8 ticks (about 24 s) the first message
                    // shows, under 16 (about 48 s) the second, and after that "almost done" stays
                    // until compose exits.
                    int elapsed = progressPoll - 40;
                    if (elapsed < 8)
                        SetStatus("Stahuji kontejnery...");
                    else if (elapsed < 16)
                        SetStatus("Stahování může trvat několik minut...");
                    else
                        SetStatus("Téměř hotovo...");
                }
                // Awaiting the finished task surfaces any exception from DockerCompose. A non-zero
                // compose exit code is not checked, so a failed "up" only shows up later as a
                // readiness timeout.
                await composeTask;
            }
            _progressBar.Value = 66;
            await Task.Delay(300);

            // Patch report.py — replace "OpenSfM Quality Report" with "MelleNex Drone"
            await PatchReportBranding();

            // ── STEP 3: Wait for app ──
            SetStep("KROK 3 / 3  —  Aplikace");
            SetStatus("Čekám na aplikaci...");
            // The app counts as ready on the first 2xx response from AppUrl; the wait fills the
            // bar from 66 to 95.
            bool ready = await WaitForWithProgress(IsWebAppReady, WebAppTimeoutSec,
                "Čekám na aplikaci", 66, 95);

            if (!ready)
            {
                ShowError("Aplikace se nepodařila spustit.\n\nZkuste restartovat Docker Desktop.");
                return;
            }

            SetStatus("Konfiguruji aplikaci...");
            _progressBar.Value = 97;
            // The admin account must exist before ConfigureWebODMBranding logs in with the same
            // username and password through the REST API.
            await EnsureAdminAccount();
            await ConfigureWebODMBranding();
            SetStatus("Připraveno!");
            _progressBar.Value = 100;
            await Task.Delay(400);

            // ── Launch WebView2 ──
            await InitWebView2();
            // WebView2 is initialized while the splash is still visible, so the fade starts only
            // after the first navigation has been queued.
            await FadeToContent();
        }
        catch (Exception ex)
        {
            // Any exception from the steps above, such as Docker not being on the PATH when
            // compose starts, is shown on the splash with a retry button instead of crashing the
            // form.
            ShowError($"Chyba při spuštění:\n{ex.Message}");
        }
    }

    private async Task FadeToContent()
    {
        // Fade out splash
        double t = 1.0;
        // Opacity steps down by 0.05 every 12 ms, from 1.0 to about 0.05 in roughly 19 steps
        // (about a quarter of a second), before the panels are swapped.
        while (t > 0.05)
        {
            Opacity = t;
            await Task.Delay(12);
            t -= 0.05;
        }
        _splash.Visible = false;
        _webView.Visible = true;

        // Fade in webview
        t = 0.05;
        while (t <= 1.0)
        {
            Opacity = t;
            await Task.Delay(12);
            t += 0.05;
        }
        // Repeated float addition can leave t just under or over 1.0 when the loop ends, so full
        // opacity is set explicitly.
        Opacity = 1;
    }

    private async Task InitWebView2()
    {
        // A profile folder under the install directory keeps cookies and saved logins between
        // runs, so the user stays signed in to the web app.
        string userDataDir = Path.Combine(_installDir, "WebView2Data");
        Directory.CreateDirectory(userDataDir);

        var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
            userDataFolder: userDataDir);

        // The environment with the custom user data folder must be passed before CoreWebView2 is
        // used; every handler below depends on it being initialized.
        await _webView.EnsureCoreWebView2Async(env);

        var s = _webView.CoreWebView2.Settings;
        // Context menus, autofill and password saving stay on. Dev tools, the status bar and
        // browser accelerator keys are off, so keys such as the browser shortcuts don't act on the
        // embedded page.
        s.AreDefaultContextMenusEnabled = true;
        s.IsStatusBarEnabled = false;
        s.AreDevToolsEnabled = false;
        s.IsGeneralAutofillEnabled = true;
        s.IsPasswordAutosaveEnabled = true;
        s.AreBrowserAcceleratorKeysEnabled = false;

        // Inject CSS branding before page loads (applied on every navigation)
        await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(BrandingScript);

        // Links that would open a new window load in this same view instead, because the app has
        // no second browser window.
        _webView.CoreWebView2.NewWindowRequested += (_, args) =>
        {
            args.Handled = true;
            _webView.CoreWebView2.Navigate(args.Uri);
        };

        // Block navigation to WebODM admin settings pages
        _webView.CoreWebView2.NavigationStarting += (_, args) =>
        {
            // Settings and theme URLs are cancelled and replaced with the dashboard; the injected
            // script hides the same pages as an in-page fallback for routes that never start a
            // navigation.
            if (args.Uri != null &&
                (args.Uri.Contains("/admin/app/setting/") || args.Uri.Contains("/admin/app/theme/")))
            {
                args.Cancel = true;
                _webView.CoreWebView2.Navigate($"{AppUrl}/dashboard/");
            }
        };

        // WebView2 events are marshalled to the UI thread before SyncTitle touches the form's
        // Text.
        _webView.CoreWebView2.DocumentTitleChanged += (_, _) =>
        {
            if (InvokeRequired) Invoke(SyncTitle);
            else SyncTitle();
        };

        // This is a second NavigationStarting handler, so the loading strip also starts for
        // navigations that the blocking handler above cancels and redirects.
        _webView.CoreWebView2.NavigationStarting += (_, _) =>
        {
            if (InvokeRequired) Invoke(() => _navBar.Start());
            else _navBar.Start();
        };

        _webView.CoreWebView2.NavigationCompleted += (_, args) =>
        {
            void OnNavigationCompleted()
            {
                _navBar.Stop();
                // Cancelled and aborted navigations, such as one replaced by a redirect or a new
                // click, are not treated as failures; any other failed navigation replaces the
                // page with the local error page.
                if (!args.IsSuccess && args.WebErrorStatus != Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus.OperationCanceled
                    && args.WebErrorStatus != Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus.ConnectionAborted)
                {
                    ShowNavError(args.WebErrorStatus);
                }
            }

            if (InvokeRequired) Invoke(OnNavigationCompleted);
            else OnNavigationCompleted();
        };

        // Setting Source starts the first navigation; the branding script and all handlers are
        // registered before it, so they apply to the first page too.
        _webView.Source = new Uri(AppUrl);
    }

    private void SyncTitle()
    {
        string? t = _webView.CoreWebView2?.DocumentTitle;
        // An empty or whitespace title falls back to the plain brand name.
        if (string.IsNullOrWhiteSpace(t)) { Text = "MelleNex Drone"; return; }
        t = t.Replace("WebODM", "MelleNex Drone");
        // A title that already contains the brand after the replacement is used as is; otherwise
        // the brand is appended. Example: a page titled "Dashboard" becomes "Dashboard — "
        // followed by the brand name.
        Text = t.Contains("MelleNex Drone") ? t : $"{t} — MelleNex Drone";
    }

    private void ShowNavError(Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus status)
    {
        // The error page is built inline and shows the WebView2 error status. Its button goes back
        // to AppUrl after half a second; in the C# interpolated string, the doubled braces become
        // the single braces of the JavaScript function.
        _webView.CoreWebView2.NavigateToString($@"<!DOCTYPE html><html><head><meta charset='utf-8'></head>
<body style='background:#f8fafc;color:#64748b;font-family:Segoe UI,sans-serif;
display:flex;align-items:center;justify-content:center;height:100vh;margin:0'>
<div style='text-align:center;max-width:420px'>
<div style='font-size:64px;margin-bottom:16px'>&#9888;</div>
<h1 style='color:#2563eb;margin-bottom:8px;font-size:24px'>MelleNex Drone</h1>
<p style='margin:12px 0;font-size:16px;color:#334155'>Aplikace se načítá…</p>
<p style='font-size:13px;color:#94a3b8;margin-bottom:4px'>({status})</p>
<p style='font-size:12px;color:#94a3b8'>Zkontrolujte, zda Docker Desktop běží.</p>
<button onclick=""setTimeout(function(){{location.href='{AppUrl}'}},500)"" style='margin-top:24px;padding:12px 36px;background:#2563eb;color:#fff;border:none;border-radius:8px;font-size:15px;cursor:pointer;transition:background .2s' onmouseover=""this.style.background='#1d4ed8'"" onmouseout=""this.style.background='#2563eb'"">Zkusit znovu</button>
</div></body></html>");
    }

    // ═══════════════════════════════════════════
    //  DOCKER MANAGEMENT
    // ═══════════════════════════════════════════

    private static ProcessStartInfo HiddenDocker(string arguments) => new()
    {
        FileName = "docker",
        Arguments = arguments,
        CreateNoWindow = true,
        UseShellExecute = false,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        WindowStyle = ProcessWindowStyle.Hidden,
        Environment = { ["DOCKER_CLI_HINTS"] = "false", ["DOCKER_SCAN_SUGGEST"] = "false", ["DOCKER_HIDE_LEGACY_COMMANDS"] = "true" }
    };

    /// <summary>
    /// Each call starts a short-lived CLI process; a docker executable missing from the PATH makes
    /// Process.Start throw, which counts as "not running".
    /// </summary>
    private static async Task<bool> IsDockerRunning()
    {
        try
        {
            using var proc = Process.Start(HiddenDocker("info"));
            if (proc == null) return false;
            // Both redirected streams are drained without waiting on them, so a full pipe buffer
            // cannot block the process from exiting before WaitForExitAsync returns.
            _ = proc.StandardOutput.ReadToEndAsync();
            _ = proc.StandardError.ReadToEndAsync();
            await proc.WaitForExitAsync();
            return proc.ExitCode == 0;
        }
        catch { return false; }
    }

    private static void StartDockerDesktop()
    {
        // Candidate install locations in order; the first two often point to the same file on a
        // standard system drive.
        string[] paths = {
            @"C:\Program Files\Docker\Docker\Docker Desktop.exe",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Docker", "Docker", "Docker Desktop.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Docker", "Docker Desktop.exe"),
        };
        foreach (var p in paths)
        {
            if (File.Exists(p))
            {
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = p,
                        UseShellExecute = true,
                        WindowStyle = ProcessWindowStyle.Minimized
                    });
                }
                catch { }
                // It returns after the first path that exists, even if starting it threw; the
                // caller's polling then decides whether Docker came up.
                return;
            }
        }
    }

    private async Task<bool> AreContainersRunning()
    {
        try
        {
            // Lists the IDs of all the project's containers, stopped ones included; no containers
            // or a failed command means the project has to be brought up.
            var psInfo = HiddenDocker("compose -p mellenex -f docker-compose.yml -f docker-compose.nodeodm.yml ps -a -q");
            psInfo.WorkingDirectory = ComposeDir();
            using var proc = Process.Start(psInfo);
            if (proc == null) return false;
            string output = await proc.StandardOutput.ReadToEndAsync();
            _ = proc.StandardError.ReadToEndAsync();
            await proc.WaitForExitAsync();
            // An empty ID list counts as not running, so a first run always goes through "up -d".
            if (proc.ExitCode != 0 || string.IsNullOrWhiteSpace(output))
                return false;

            // Count containers with state=running; all of them must be, else compose up starts the rest
            var runInfo = HiddenDocker("compose -p mellenex -f docker-compose.yml -f docker-compose.nodeodm.yml ps --status running -q");
            runInfo.WorkingDirectory = ComposeDir();
            using var proc2 = Process.Start(runInfo);
            if (proc2 == null) return false;
            string running = await proc2.StandardOutput.ReadToEndAsync();
            _ = proc2.StandardError.ReadToEndAsync();
            await proc2.WaitForExitAsync();
            // Splitting on whitespace counts one ID per line. Example: 3 containers listed with -a
            // but only 2 with --status running gives 2 ≠ 3, so the method returns false and
            // compose starts the missing one.
            return running.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length
                == output.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        }
        catch { return false; }
    }

    private async Task DockerCompose(string subcommand)
    {
        // Every compose call uses the same project name and the same two compose files, so "up -d"
        // and "stop" act on the containers that AreContainersRunning counted.
        var psi = HiddenDocker($"compose -p mellenex -f docker-compose.yml -f docker-compose.nodeodm.yml {subcommand}");
        psi.WorkingDirectory = ComposeDir();
        using var proc = Process.Start(psi);
        // The exit code is never read, so callers cannot tell a failed compose command from a
        // successful one.
        if (proc == null) return;
        // Drain stdout/stderr to prevent pipe-buffer deadlock while waiting for exit
        _ = proc.StandardOutput.ReadToEndAsync();
        _ = proc.StandardError.ReadToEndAsync();
        await proc.WaitForExitAsync();
    }

    private string ComposeDir()
    {
        // Prefer install dir, fall back to exe dir
        if (File.Exists(Path.Combine(_installDir, "docker-compose.yml")))
            return _installDir;
        // Used when the install folder has no docker-compose.yml; the relative -f paths are then
        // resolved against the executable's folder.
        return AppContext.BaseDirectory;
    }

    // ═══════════════════════════════════════════
    //  WEB APP POLLING
    // ═══════════════════════════════════════════

    private static async Task<bool> IsWebAppReady()
    {
        try
        {
            // The 3-second timeout keeps each poll short inside the 4-second polling interval;
            // connection errors and timeouts count as "not ready".
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            var resp = await client.GetAsync(AppUrl);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    private static async Task PatchReportBranding()
    {
        try
        {
            // Runs sed inside the container named node-odm on every report.py under an opensfm
            // path. xargs -r skips sed when nothing is found, and running it again does nothing
            // because the replaced text no longer matches.
            var psi = HiddenDocker(
                "exec node-odm bash -c \"find /code -name report.py -path '*/opensfm/*' 2>/dev/null " +
                "| xargs -r sed -i -e 's/OpenSfM Quality Report/MelleNex Drone/g' " +
                "-e 's/Processed with OpenSfM/MelleNex Drone/g'\"");
            using var proc = Process.Start(psi);
            if (proc == null) return;
            _ = proc.StandardOutput.ReadToEndAsync();
            _ = proc.StandardError.ReadToEndAsync();
            await proc.WaitForExitAsync();
        }
        catch { }
    }

    private static async Task EnsureAdminAccount()
    {
        try
        {
            // Runs Django's shell in the webapp container; a superuser is created only when none
            // exists, so repeated starts don't add accounts. The output and exit code are ignored.
            var psi = HiddenDocker(
                "exec webapp python manage.py shell -c " +
                "\"from django.contrib.auth.models import User; " +
                "exists = User.objects.filter(is_superuser=True).exists(); " +
                "print('EXISTS' if exists else 'CREATING'); " +
                "User.objects.create_superuser('admin','admin@mellenex.example','admin') if not exists else None\"");
            using var proc = Process.Start(psi);
            if (proc == null) return;
            _ = proc.StandardOutput.ReadToEndAsync();
            _ = proc.StandardError.ReadToEndAsync();
            await proc.WaitForExitAsync();
        }
        catch { }
    }

    private static async Task PatchSettingsViaDjango()
    {
        // Direct Django patch of the application settings
        try
        {
            // Updates the first row of the app's Setting model directly through the Django shell
            // on every start; failures are swallowed and startup goes on.
            var psi = HiddenDocker(
                "exec webapp python3 manage.py shell -c " +
                "\"from app.models import Setting; " +
                "s=Setting.objects.first(); s.app_name='MelleNex Drone'; " +
                "s.organization_name='MelleNex Group s.r.o.'; " +
                "s.organization_website='https://www.mellenex.example'; s.save(); print('OK')\"");
            using var proc = Process.Start(psi);
            if (proc == null) return;
            _ = proc.StandardOutput.ReadToEndAsync();
            _ = proc.StandardError.ReadToEndAsync();
            await proc.WaitForExitAsync();
        }
        catch { }
    }

    private async Task ConfigureWebODMBranding()
    {
        // First try direct Django patch (no marker needed)
        await PatchSettingsViaDjango();

        // Then apply the settings once through the API
        string marker = Path.Combine(_installDir, ".branded");
        // The marker file makes the REST update run at most once per install folder; deleting it
        // repeats the update on the next start.
        if (File.Exists(marker)) return;

        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

            // Login via API token endpoint (not session-based)
            var loginBody = new StringContent(
                "{\"username\":\"admin\",\"password\":\"admin\"}",
                Encoding.UTF8, "application/json");
            // A failed login returns before the marker is written, so the REST update is tried
            // again on the next start.
            var loginResp = await client.PostAsync($"{AppUrl}/api/token-auth/", loginBody);
            if (!loginResp.IsSuccessStatusCode) return;

            string respBody = await loginResp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(respBody);
            // A response without a "token" property also returns early without the marker.
            if (!doc.RootElement.TryGetProperty("token", out var tokenElem)) return;

            var bearerToken = tokenElem.GetString();

            // Update app name and org
            client.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("JWT", bearerToken);

            // The request sends the same three fields that PatchSettingsViaDjango sets, addressed
            // to setting row 1.
            var patchBody = new StringContent(
                "{\"app_name\":\"MelleNex Drone\",\"organization_name\":\"MelleNex Group s.r.o.\",\"organization_website\":\"https://www.mellenex.example\"}",
                Encoding.UTF8, "application/json");
            // The PATCH response status is not checked, so any completed request leads to writing
            // the marker below.
            await client.PatchAsync($"{AppUrl}/api/admin/app/setting/1/", patchBody);

            // The marker holds the UTC time in round-trip format; only whether the file exists is
            // checked.
            await File.WriteAllTextAsync(marker, DateTime.UtcNow.ToString("o"));
        }
        catch { }
    }

    // ═══════════════════════════════════════════
    //  POLLING UTILITIES
    // ═══════════════════════════════════════════

    private async Task<bool> WaitFor(Func<Task<bool>> check, int timeoutSec, string label)
    {
        // Same 4-second polling as WaitForWithProgress, but it only updates the status text and
        // never touches the bar.
        int elapsed = 0;
        while (elapsed < timeoutSec)
        {
            if (await check()) return true;
            SetStatus($"{label}... ({elapsed + 4}s)");
            await Task.Delay(4000);
            elapsed += 4;
        }
        return await check();
    }

    /// <summary>Wait for polling check, mapping elapsed time to progress range.</summary>
    private async Task<bool> WaitForWithProgress(Func<Task<bool>> check, int timeoutSec, string label, int progressFrom, int progressTo)
    {
        int elapsed = 0;
        while (elapsed < timeoutSec)
        {
            if (await check()) return true;
            // The bar moves linearly with elapsed time. Example: waiting for Docker with range
            // 10–33 and timeout 180, at 90 s the value is 10 + (int)(23 × 0.5) = 21.
            int pct = progressFrom + (int)((progressTo - progressFrom) * (elapsed / (float)timeoutSec));
            SetProgress(pct);
            SetStatus($"{label}... ({elapsed + 4}s)");
            await Task.Delay(4000);
            elapsed += 4;
        }
        return await check();
    }

    private void SetProgress(int value)
    {
        // These setters use Invoke when called off the UI thread, so polling continuations can
        // update the splash from any thread.
        if (InvokeRequired) Invoke(() => _progressBar.Value = value);
        else _progressBar.Value = value;
    }

    private void SetStatus(string text)
    {
        if (InvokeRequired) Invoke(() => _statusLabel.Text = text);
        else _statusLabel.Text = text;
    }

    private void SetStep(string text)
    {
        if (InvokeRequired) Invoke(() => _stepLabel.Text = text);
        else _stepLabel.Text = text;
    }

    private void ShowError(string message)
    {
        // The bar is switched to determinate and set to 0, the step line is cleared and the
        // message turns red.
        _progressBar.IsIndeterminate = false;
        _progressBar.Value = 0;
        _stepLabel.Text = "";
        _statusLabel.ForeColor = Color.FromArgb(239, 68, 68);
        _statusLabel.Text = message;

        // Only one retry button exists at a time: an earlier one is removed and disposed before a
        // new one is created.
        if (_retryBtn is not null)
        {
            _splash.Controls.Remove(_retryBtn);
            _retryBtn.Dispose();
        }

        _retryBtn = new Button
        {
            Text = "Zkusit znovu",
            Font = new Font("Segoe UI", 11f),
            Size = new Size(170, 42),
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.White,
            BackColor = Color.FromArgb(37, 99, 235),
            Cursor = Cursors.Hand,

        };
        _retryBtn.FlatAppearance.BorderSize = 0;
        // The button is placed below the status label when the error is shown; the splash Resize
        // handler does not move it afterwards.
        _retryBtn.Location = new Point(_splash.Width / 2 - 85, _statusLabel.Bottom + 24);
        // The button removes itself before rerunning StartupSequence, so a second click cannot
        // start two sequences.
        _retryBtn.Click += async (_, _) =>
        {
            if (_retryBtn is not null)
            {
                _splash.Controls.Remove(_retryBtn);
                _retryBtn.Dispose();
                _retryBtn = null!;
            }
            // The indeterminate state shows only until StartupSequence sets the bar back to
            // determinate at 0; the status colour goes back to grey.
            _progressBar.IsIndeterminate = true;
            _statusLabel.ForeColor = Color.FromArgb(100, 116, 139);
            await StartupSequence();
        };

        _splash.Controls.Add(_retryBtn);
    }

    // ═══════════════════════════════════════════
    //  WINDOW LIFECYCLE
    // ═══════════════════════════════════════════

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // A close started by ExitApp passes through here unchanged, which ends the app.
        if (_isExiting) return;

        // Only a close the user starts is cancelled and sent through ExitApp so containers can be
        // stopped first; other close reasons, such as a Windows shutdown, close directly without
        // that step.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            ExitApp();
        }
    }

    private void RestoreFromTray()
    {
        // Show comes before setting Normal, so the window reappears un-minimized; since the state
        // is then not Minimized, the Resize handler does not hide it again.
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
        _trayIcon.Visible = false;
    }

    private async void ExitApp()
    {
        // Setting the flag first makes SaveWindowState ignore the bounds changes caused by
        // shutdown and lets OnFormClosing allow the close.
        _isExiting = true;
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        // Stop only the containers this run started; ones found running are left alone.
        if (_containersStartedByUs) await DockerCompose("stop");
        // The exit happens only after "compose stop" finishes, so the window stays open while the
        // containers stop.
        Application.Exit();
    }

    protected override void Dispose(bool disposing)
    {
        // The tray icon and the web view are disposed with the form; ExitApp may have disposed the
        // tray icon already.
        if (disposing)
        {
            _trayIcon?.Dispose();
            _webView?.Dispose();
        }
        base.Dispose(disposing);
    }
}
