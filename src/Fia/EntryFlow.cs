/*
 * Builds and redraws one 800×600 Godot control that switches between login, register, hall,
 * beginner-guide and training-select screens by rebuilding its child form on every stage change.
 * Button and Enter-key handlers go through Submit, OpenRooms, OpenTraining, Logout and Exit, which
 * call the AccountConnection and the host-supplied EnterRooms, EnterTraining and SignedOut
 * delegates. A shared _busy flag stops a second action from starting while one is still awaiting.
 * Whether the guide has been seen is stored per endpoint and account name in a user config file,
 * so the guide opens by itself after login until that entry is recorded. _Process advances a timer
 * that _Draw uses to animate background effect sprites.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Godot;

namespace Fia;

/// <summary>
/// Title and account screens.
/// </summary>
public partial class EntryFlow : Control
{
    /// <summary>
    /// ShowStage gives "rooms", "guide", "training-select" and "hall" their own layouts. Every
    /// other value, including "login", falls through to the account form, and only "register"
    /// selects the sign-up variant.
    /// </summary>
    public string Stage { get; private set; } = "login";
    public readonly AccountConnection Accounts = new();
    public bool AutoGuide { get; set; } = true;
    /// <summary>
    /// When a callback is null, each caller substitutes a completed task, so the action does
    /// nothing instead of throwing.
    /// </summary>
    public Func<Task> EnterRooms;
    public Func<Task> SignedOut;
    /// <summary>
    /// Receives the course key and a zero-based stage index. On the training-select screen, index
    /// 10 means the record-challenge entry.
    /// </summary>
    public Func<string, int, Task> EnterTraining;

    public string Server { get; set; } = "wss://server.example:2567";
    private Control _form;
    private LineEdit _id, _password, _confirm;
    private Label _notice;
    private Button _submit;
    /// <summary>
    /// Set while an auth, rooms, training or logout call is awaiting. Buttons built by the Button
    /// helper ignore presses while it is true.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Zero-based index into both GuideTitles and GuideText, so the two arrays must stay the same
    /// length.
    /// </summary>
    private int _guidePage;
    private static readonly string[] GuideTitles =
    [
        "처음 오셨나요?",
        "이동과 눈 채취",
        "발사와 조준",
        "핀모드와 회전 속도",
        "강화 아이템",
        "보관함과 특수 무기",
        "훈련장과 대전"
    ];

    private static readonly string[] GuideText =
    [
        "교관과 함께 기본 조작을 익혀 보세요. 안내를 읽은 뒤 실제 훈련장에서 연습할 수 있습니다.\n\n홀의 초보자 가이드와 훈련장 버튼으로 언제든 다시 들어올 수 있습니다.",
        "방향키 ↑ ↓ ← →로 이동합니다. 눈이 있는 바닥에서 Space를 눌러 눈을 모읍니다.\n\n채취 동작이 끝나 SNOW가 채워질 때까지 기다리세요. 채취한 바닥의 눈은 줄어듭니다.",
        "눈을 모은 뒤 Space를 놓았다가 다시 누르면 발사합니다. Z/X로 조준 방향을 회전합니다.\n\n왼쪽 마우스 클릭으로 직접 조준하고 채취·발사할 수도 있습니다. 눈덩이로 눈벽을 부술 수 있습니다.",
        "왼쪽 Alt는 핀모드 전환입니다. 이동하면서도 조준 방향을 유지합니다.\n왼쪽 Ctrl은 일반 → 핀 → 자동 조준 모드를 순환합니다.\n\nZ/X로 회전하고 숫자 1/2/3으로 회전 속도를 바꾸세요.",
        "눈을 채취하면 숨겨진 아이템이 나타날 수 있습니다. 나타난 아이템은 걸어가서 줍습니다.\n\n신발은 이동, 노란 장갑은 채취량, 초록 장갑은 눈덩이 크기, 보라 장갑은 사거리, 파란 장갑은 눈덩이 속도를 강화합니다.",
        "보관함은 위쪽 Q/W, 아래쪽 A/S의 2×2 배치입니다. 하트는 체력 회복, 방패는 보호, 투명화는 모습을 숨깁니다.\n\n특수 무기는 슬롯 키로 장착하고 Space로 발사합니다. 왼쪽 Shift는 장착 무기 한 개를 보관함으로 돌려보냅니다.",
        "초보자 실습은 이동·채취·발사·눈벽·핀 조준·아이템 사용 과정입니다.\n\n훈련장은 각도샷·타이밍샷·회피술 3종입니다. 각 훈련에 10개 관문과 기록 도전이 있습니다.\n\n실제 대전은 홀의 방 목록 / 방 만들기에서 시작합니다."
    ];
    /// <summary>
    /// Textures are keyed by file base name. Only files that exist are loaded, so _Draw looks each
    /// one up with TryGetValue.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, Texture2D> _images = [];
    /// <summary>
    /// _Draw animates these only when all three loaded, and it pairs them by index with fixed
    /// screen origins.
    /// </summary>
    private readonly System.Collections.Generic.List<LegacySprite> _effects = [];
    /// <summary>
    /// Seconds since the last ShowStage. Resetting it on every stage change restarts the effect
    /// animations.
    /// </summary>
    private double _time;

    public override void _Ready()
    {
        Position = new Vector2(40, 10);
        Scale = new Vector2(1.3f, 1.3f);
        Size = new Vector2(800, 600);
        MouseFilter = MouseFilterEnum.Stop;
        foreach (string name in new[] { "loginback","LoginComp","BackGround","com_2","selecttraining_bg","small_trainer_normal","small_trainer_good" })
        {
            string path = "res://assets/legacy/ui/" + name + ".png";
            // The intermediate Image is disposed as soon as it has been turned into a texture. A
            // missing file is skipped without a message.
            if (FileAccess.FileExists(path)) using (var image = LegacyImage.LoadPng(path)) _images[name] = ImageTexture.CreateFromImage(image);
        }
        foreach (string name in new[] { "login_snowfall", "watch", "light" })
        {
            var sprite = LegacySprite.Load("res://assets/legacy/ui/" + name);
            if (sprite != null) _effects.Add(sprite);
        }
        _form = new Control { Size = new Vector2(800, 600) };
        AddChild(_form);
        ShowStage("login");
    }

    private Label Label(string text, Vector2 pos, int size = 16)
    {
        var label = new Label { Text = text, Position = pos };
        label.AddThemeFontSizeOverride("font_size", size);
        label.AddThemeColorOverride("font_color", new Color("37293e"));
        _form.AddChild(label);
        return label;
    }
    private LineEdit Field(Vector2 pos, Vector2 size, bool secret = false)
    {
        // Id fields are capped at 20 characters and password fields at 128, which match the limits
        // shown on the register form.
        var field = new LineEdit { Position = pos, Size = size, Secret = secret, MaxLength = secret ? 128 : 20 };
        _form.AddChild(field);
        return field;
    }
    private Button Button(string text, Vector2 pos, Vector2 size, System.Action action)
    {
        var button = new Button { Text = text, Position = pos, Size = size };
        // Checking _busy here means no button on any stage can start an action while an async call
        // is still running.
        button.Pressed += () => { if (!_busy) action(); };
        _form.AddChild(button);
        return button;
    }
    /// <summary>
    /// Any control reference kept from an earlier call points to a freed node afterwards. For that
    /// reason _id, _password, _confirm, _submit and _notice are reassigned only by stages that
    /// create them. The "rooms" stage hides the whole control and leaves the form empty.
    /// </summary>
    public void ShowStage(string stage, string message = "")
    {
        Stage = stage;
        Visible = stage != "rooms";
        _time = 0;
        // RemoveChild detaches each old control at once, so it never shares the frame with the new
        // ones while QueueFree waits for the end of the frame.
        foreach (Node child in _form.GetChildren()) { _form.RemoveChild(child); child.QueueFree(); }
        if (stage == "rooms") return;
        if (stage == "guide")
        {
            Label($"초보자 가이드 · {_guidePage + 1}/{GuideTitles.Length}", new Vector2(205, 112), 22);
            Label(GuideTitles[_guidePage], new Vector2(205, 160), 27);
            var body = new RichTextLabel { Text = GuideText[_guidePage], Position = new Vector2(205, 213), Size = new Vector2(390, 220), AutowrapMode = TextServer.AutowrapMode.WordSmart, ScrollActive = false };
            body.AddThemeFontSizeOverride("normal_font_size", 18);
            body.AddThemeColorOverride("default_color", new Color("37293e"));
            _form.AddChild(body);
            // The index is clamped at both ends. For example, on the first page "previous" stays
            // at 0, and on page 7 of 7 "next" stays at index 6. The page is then rebuilt.
            Button("이전", new Vector2(205, 452), new Vector2(95, 38), () => { _guidePage = Math.Max(0, _guidePage - 1); ShowStage("guide"); });
            Button("다음", new Vector2(312, 452), new Vector2(95, 38), () => { _guidePage = Math.Min(GuideTitles.Length - 1, _guidePage + 1); ShowStage("guide"); });
            Button("실습 시작", new Vector2(419, 452), new Vector2(175, 38), () => OpenTraining("tutorial", 0));
            // Both leaving the guide and opening training record the guide as seen for this
            // account.
            Button("건너뛰기 / 홀로", new Vector2(205, 503), new Vector2(185, 38), () => { RememberGuide(); ShowStage("hall"); });
            Button("훈련장 선택", new Vector2(409, 503), new Vector2(185, 38), () => { RememberGuide(); ShowStage("training-select"); });
            _notice = Label(message, new Vector2(205, 550), 13);
            return;
        }
        if (stage == "training-select")
        {
            Label("훈련장", new Vector2(205, 125), 30);
            Label("혼자 연습하는 전용 훈련입니다.", new Vector2(205, 180), 17);
            var level = new OptionButton { Position = new Vector2(205, 219), Size = new Vector2(390, 34) };
            // Items for gates 1 to 10 get ids 0 to 9, and the record challenge gets id 10.
            // level.Selected returns an item index, which equals the id only because items are
            // added in that order; the third gate therefore passes 2.
            for (int i = 1; i <= 10; i++) level.AddItem($"{i}관문", i - 1);
            level.AddItem("기록 도전", 10);
            _form.AddChild(level);
            Button("각도샷 · 나타나는 교관 맞히기", new Vector2(205, 275), new Vector2(390, 42), () => OpenTraining("angle", level.Selected));
            Button("타이밍샷 · 움직이는 교관 맞히기", new Vector2(205, 333), new Vector2(390, 42), () => OpenTraining("timing", level.Selected));
            Button("회피술 · 눈덩이 피하며 보석 줍기", new Vector2(205, 391), new Vector2(390, 42), () => OpenTraining("dodge", level.Selected));
            Button("초보자 실습", new Vector2(205, 465), new Vector2(185, 38), () => OpenTraining("tutorial", 0));
            Button("홀로 돌아가기", new Vector2(409, 465), new Vector2(185, 38), () => ShowStage("hall"));
            _notice = Label(message, new Vector2(205, 525), 13);
            return;
        }
        if (stage == "hall")
        {
            Label("FINAL ICE AGE", new Vector2(258, 120), 32);
            var welcome = Label(Accounts.Name + " 님, 환영합니다", new Vector2(210, 184), 19);
            welcome.Size = new Vector2(380, 32);
            welcome.HorizontalAlignment = HorizontalAlignment.Center;
            Label("함께할 방을 찾거나 새로운 방을 만드세요.", new Vector2(235, 225), 15);
            Button("방 목록 / 방 만들기", new Vector2(270, 285), new Vector2(260, 52), () => OpenRooms());
            Button("초보자 가이드", new Vector2(270, 350), new Vector2(260, 42), () => { _guidePage = 0; ShowStage("guide"); });
            Button("훈련장", new Vector2(270, 406), new Vector2(260, 42), () => ShowStage("training-select"));
            Button("로그아웃", new Vector2(270, 470), new Vector2(120, 38), () => Logout());
            Button("종료", new Vector2(410, 470), new Vector2(120, 38), () => Exit());
            _notice = Label(message, new Vector2(200, 524), 14);
            return;
        }
        // Shared login and register layout. Register moves the fields up and adds a confirmation
        // field, so every position depends on this flag.
        bool register = stage == "register";
        Label(register ? "새 아이디 만들기" : "로그인", new Vector2(280, 192), 27);
        Label("아이디", new Vector2(225, register ? 285 : 295), 14);
        _id = Field(new Vector2(295, register ? 276 : 286), new Vector2(290, 34));
        Label("비밀번호", new Vector2(225, register ? 360 : 342), 14);
        _password = Field(new Vector2(295, register ? 352 : 334), new Vector2(290, 34), true);
        if (register)
        {
            Label("영문·숫자·밑줄(_) 3~20자\n영문 대소문자를 구분하지 않습니다.", new Vector2(295, 313), 12);
            Label("8~128자 · 영문 대소문자 구분\n공백도 비밀번호에 포함됩니다.", new Vector2(295, 389), 12);
            Label("비밀번호 확인", new Vector2(202, 437), 14);
            _confirm = Field(new Vector2(295, 428), new Vector2(290, 34), true);
            Label("비밀번호를 동일하게 다시 입력하세요.", new Vector2(295, 465), 12);
        }
        else Label("계정 정보는 서버에 저장됩니다.", new Vector2(205, 382), 12);
        int buttonY = register ? 496 : 460;
        _submit = Button(register ? "가입" : "로그인", new Vector2(205, buttonY), new Vector2(115, 40), () => Submit(register));
        Button(register ? "로그인으로" : "새 아이디", new Vector2(337, buttonY), new Vector2(125, 40), () => ShowStage(register ? "login" : "register"));
        Button("종료", new Vector2(479, buttonY), new Vector2(115, 40), () => Exit());
        _notice = Label(message, new Vector2(200, register ? 548 : 510), 13);
        _notice.Size = new Vector2(405, register ? 46 : 58);
        _notice.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // Pressing Enter in the password field submits just like the button, with the same _busy
        // guard.
        _password.TextSubmitted += _ => { if (!_busy) Submit(register); };
        _id.GrabFocus();
    }

    public async Task Submit(bool register)
    {
        if (_busy) return;
        // The mismatch check runs before _busy is set, so the user can fix it without a server
        // round trip. It applies only to registration.
        if (register && _password.Text != _confirm.Text)
        {
            _notice.Text = "비밀번호 확인이 일치하지 않습니다.";
            return;
        }
        _busy = true;
        _submit.Disabled = true;
        _notice.Text = register ? "계정을 만드는 중…" : "로그인 중…";
        try
        {
            string name = _id.Text;
            // If Authenticate throws, the fields are left as they are apart from clearing the
            // password, and the catch shows the reason.
            await Accounts.Authenticate(Server, name, _password.Text, register);
            _password.Text = "";
            if (register) _confirm.Text = "";
            ShowStage(register ? "login" : "hall", register ? "가입되었습니다. 로그인해주세요." : "");
            // After a login whose endpoint and name have no seen-guide entry, the hall that was
            // just built is replaced by guide page 1.
            if (!register && AutoGuide && !GuideSeen()) { _guidePage = 0; ShowStage("guide"); }
            if (register) _id.Text = name;
        }
        catch (Exception failure)
        {
            _password.Text = "";
            // Network failures get a fixed connection message. Any other exception shows its own
            // Message.
            _notice.Text = failure is HttpRequestException
                ? "서버에 연결할 수 없습니다. 주소와 서버 상태를 확인하세요."
                : failure.Message;
        }
        finally
        {
            _busy = false;
            // A successful login rebuilds the form as hall or guide, which frees the old submit
            // button, so its validity is checked before use.
            if (GodotObject.IsInstanceValid(_submit)) _submit.Disabled = false;
        }
    }

    /// <summary>
    /// Does not check _busy itself. It relies on the button wrapper for that, and VerifyOpenRooms
    /// calls it directly.
    /// </summary>
    private async Task OpenRooms()
    {
        _busy = true;
        try { await (EnterRooms?.Invoke() ?? Task.CompletedTask); }
        catch (Exception failure) { _notice.Text = failure.Message; }
        finally { _busy = false; }
    }

    private bool GuideSeen()
    {
        var file = new ConfigFile();
        // The config section is the account endpoint and the key is the account name. A missing
        // file or missing key counts as not seen.
        return file.Load("user://beginner.cfg") == Error.Ok && (bool)file.GetValue(Accounts.Endpoint, Accounts.Name, false);
    }
    private void RememberGuide()
    {
        if (!AutoGuide) return;
        var file = new ConfigFile();
        // The load result is ignored, so a missing file starts an empty config, while an existing
        // file keeps other accounts' entries when it is saved again.
        file.Load("user://beginner.cfg");
        file.SetValue(Accounts.Endpoint, Accounts.Name, true);
        Error result = file.Save("user://beginner.cfg");
        if (result != Error.Ok) GD.PushWarning("Could not save beginner guide preference: " + result);
    }
    public async Task OpenTraining(string course, int stage)
    {
        if (_busy) return;
        _busy = true;
        // The guide is marked as seen before the host callback runs, so the mark is kept even if
        // entering training throws.
        try { RememberGuide(); await (EnterTraining?.Invoke(course, stage) ?? Task.CompletedTask); }
        catch (Exception failure) { _notice.Text = failure.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Fills the form and submits, mirroring the password into the confirm field for registration.
    /// The login or register form must be showing, otherwise the fields may be null or freed.
    /// </summary>
    internal async Task VerifySubmit(string name, string password, bool register)
    {
        _id.Text = name;
        _password.Text = password;
        if (register) _confirm.Text = password;
        await Submit(register);
    }
    internal Task VerifyOpenRooms() => OpenRooms();
    public async Task Logout()
    {
        _busy = true;
        // Server logout errors are swallowed, so local sign-out, SignedOut and the return to login
        // always happen.
        try { try { await Accounts.Logout(); } catch { } }
        finally
        {
            await (SignedOut?.Invoke() ?? Task.CompletedTask);
            _busy = false;
            ShowStage("login");
        }
    }
    /// <summary>
    /// The app quits only after logout and SignedOut have finished.
    /// </summary>
    private async Task Exit() { await Logout(); GetTree().Quit(); }

    /// <summary>
    /// Clears the local account state without a server call and shows the expiry message on the
    /// login form.
    /// </summary>
    public void Expired()
    {
        Accounts.Clear();
        ShowStage("login", "로그인이 만료되었습니다. 다시 로그인하세요.");
    }
    public override void _Process(double delta)
    {
        // The control is hidden on the rooms stage, so no time passes and nothing is redrawn
        // there.
        if (!Visible) return;
        _time += delta;
        QueueRedraw();
    }

    public override void _Draw()
    {
        DrawRect(new Rect2(-40, -10, 880, 630), new Color("14101b"));
        // Training select, hall and guide each have their own backdrop; the login and register
        // forms share one.
        string background = Stage == "training-select" ? "selecttraining_bg" : (Stage == "hall" || Stage == "guide") ? "BackGround" : "loginback";
        if (_images.TryGetValue(background, out var art)) DrawTextureRect(art, new Rect2(0, 0, 800, 600), false);
        bool characterStage = Stage is "hall" or "guide" or "training-select";
        // Effects appear only on the login and register forms, and only when all three sprites
        // loaded.
        if (!characterStage && _effects.Count == 3)
        {
            Vector2[] origins = { new Vector2(253,107), new Vector2(519,183), new Vector2(96,304) };
            for (int index = 0; index < 3; ++index)
            {
                var sprite = _effects[index];
                // Each sprite shows the frame of its first action that FrameIndex picks for the
                // elapsed stage time.
                var frame = sprite.Actions[0].Frames[sprite.FrameIndex(0, _time)];
                DrawTexture(frame.Texture, origins[index] + frame.Offset);
            }
        }
        // The same source region of the portrait is drawn larger and untinted on character stages,
        // and lower with a lavender tint behind the account forms.
        if (_images.TryGetValue("com_2", out var portrait)) DrawTextureRectRegion(portrait, new Rect2(180, characterStage ? 92 : 172, 440, characterStage ? 478 : 415), new Rect2(320, 5, 298, 375), characterStage ? Colors.White : new Color(.84f,.76f,1));
        if (!characterStage) DrawRect(new Rect2(194,181,412,393), new Color(.40f,.27f,.52f,.15f));
        // Height is scaled to keep the aspect ratio at a width of 145. For example, a 290×400
        // texture is drawn 200 pixels tall.
        if (Stage == "guide" && _images.TryGetValue("small_trainer_normal", out var trainer)) DrawTextureRect(trainer, new Rect2(632, 315, 145, trainer.GetHeight() * 145f / trainer.GetWidth()), false);
    }
    /// <summary>
    /// Releases the loaded sprites and textures when the control leaves the scene tree.
    /// </summary>
    public override void _ExitTree()
    {
        foreach (var sprite in _effects) sprite.Dispose();
        foreach (var texture in _images.Values) texture.Dispose();
    }
}
