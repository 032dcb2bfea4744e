/*
 * Builds the whole game scene in code so the game's components find every reference they read
 * already set. Each object is made by the small helpers and added under the "Scene" root while
 * that root is still inactive. The final SetActive(true) then lets GameEngine.Awake read
 * leaveLobbyButton and GameEngine.Start dismiss every panel and call SetMultiForFour, which uses
 * multiplayerScene and localMultiplayerBackButtonPanel. Program.Start sets
 * GameEngine.TimbermillMode before Build, so Awake sees the chosen edition. Template objects sit
 * under a separate holder that is never activated, and GameEngine instantiates copies of them.
 */
using System;
using System.Linq;
using UnityEngine;
using TouchScript.Windows;

/// <summary>
/// Builds in code what the engine's scene would hold, with blank placeholder art: every object under
/// an inactive root, the references wired, then the root activated with the GameEngine object first.
/// Templates stay under an inactive holder.
/// </summary>
public static class Scene
{
	/// <summary>
	/// The array order is each character's index, which is the profile key suffix in
	/// timber_unlocked_ and the value of CurrentLumber. Index 0 must stay Unlocked because
	/// ValidateCurrentLumberID falls back to 0. GameEngine.Unlock fires when the count reaches the
	/// value: Runner after 5 game runs, Scorer at 300 total score, Hooked after 10 matches. A value
	/// of 0 on a type unlocked without a count matches, since that count is int.MaxValue.
	/// CheckAngelVsDevilAchievement finds the angel by the name "Angel".
	/// </summary>
	static readonly (string name, UnlockType unlock, int value)[] characters =
	{
		("Woodcutter", UnlockType.Unlocked, 0), ("Angel", UnlockType.Unlocked, 0), ("Runner", UnlockType.GameRuns, 5),
		("Scorer", UnlockType.ScoreInGames, 300), ("Champion", UnlockType.MultiplayerScore, 0), ("Zombie", UnlockType.ZombieType, 0),
		("Krugger", UnlockType.KrugerType, 0), ("Devil", UnlockType.DevilType, 0), ("Climber", UnlockType.ClimberType, 0),
		("Hooked", UnlockType.TimberHookType, 10)
	};

	/// <summary>
	/// SetParent with false keeps the local transform, so x and y are offsets from the parent; z is
	/// always 0.
	/// </summary>
	static GameObject Make(string name, Transform parent, float x = 0, float y = 0)
	{
		var go = new GameObject(name);
		go.transform.SetParent(parent, false);
		go.transform.localPosition = new Vector3(x, y, 0);
		return go;
	}

	/// <summary>
	/// Each component gets its own new named child object, which keeps Program.Show's name: text
	/// lines distinct.
	/// </summary>
	static T Add<T>(string name, Transform parent, float x = 0, float y = 0) where T : Component
	{
		return Make(name, parent, x, y).AddComponent<T>();
	}

	/// <summary>
	/// Passing active false hides the text until game code turns it on; timers and voice icons use
	/// this.
	/// </summary>
	static SpriteText Text(string name, Transform parent, string text = "", bool active = true)
	{
		var t = Add<SpriteText>(name, parent);
		t.Text = text;
		t.gameObject.SetActive(active);
		return t;
	}

	/// <summary>
	/// The label is a SpriteText on the button's own object, so Show prints the button as name:
	/// label.
	/// </summary>
	static UIButton Button(string name, Transform parent, string label)
	{
		return Text(name, parent, label).gameObject.AddComponent<UIButton>();
	}

	/// <summary>
	/// The outline adds copies of the text; Program.Walk collapses repeated lines, so a name still
	/// prints once.
	/// </summary>
	static TextMesh Name(string name, Transform parent)
	{
		var t = Add<TextMesh>(name, parent);
		t.gameObject.AddComponent<TextOutline>();
		return t;
	}

	static Texture2D Blank(Color color)
	{
		// An 8 by 8 texture holds 64 pixels; i % 8 is the column and i / 8 the row, so i = 9 sets
		// pixel (1, 1).
		var tex = new Texture2D(8, 8);
		for (int i = 0; i < 64; i++)
			tex.SetPixel(i % 8, i / 8, color);
		return tex;
	}

	/// <summary>
	/// 4410 mono samples at 44100 Hz make a silent clip of 0.1 seconds.
	/// </summary>
	static AudioClip Silence(string name) { return AudioClip.Create(name, 4410, 1, 44100, false); }

	/// <summary>
	/// Makes count children named name1, name2 and so on, centred on the parent. For example, count
	/// 4 with spacing 6 gives x offsets of (i - 1.5) * 6, which are -9, -3, 3 and 9.
	/// </summary>
	static Transform[] Positions(string name, Transform parent, int count, float spacing, float scale)
	{
		return Enumerable.Range(0, count).Select(i =>
		{
			var t = Make(name + (i + 1), parent, (i - (count - 1) / 2f) * spacing).transform;
			t.localScale = Vector3.one * scale;
			return t;
		}).ToArray();
	}

	public static void Build()
	{
		// Objects added under an inactive root get no Awake until the root is activated at the end
		// of Build.
		var root = new GameObject("Scene");
		root.SetActive(false);
		// Templates is not a child of root, so activating root leaves every template inactive.
		var templates = new GameObject("Templates");
		templates.SetActive(false);

		// GameEngine is created before any other child of root.
		var engine = Add<GameEngine>("GameEngine", root.transform);
		Add<Camera>("Main Camera", root.transform).transform.localPosition = new Vector3(0, 5, -10);
		Add<SteamManager>("SteamManager", root.transform);
		var ui = Make("UI", root.transform).transform;
		var hud = Make("HUD", ui).transform;

		// One panel per PanelId, named after it.
		var ids = (PanelId[])Enum.GetValues(typeof(PanelId));
		// engine.panels[(int)id] only finds the right panel if the PanelId values run 0, 1, 2 and
		// so on without gaps, matching the order Enum.GetValues returns. Each panel object is
		// named after its id, which Program.Walk checks with Enum.IsDefined.
		engine.panels = ids.Select(id => Add<UIPanel>(id.ToString(), ui)).ToArray();
		Func<PanelId, UIPanel> panel = id => engine.panels[(int)id];
		Func<PanelId, Transform> at = id => panel(id).transform;

		// Sound and music.
		engine.musicSource = Add<AudioSource>("Music", root.transform);
		engine.soundSource = Add<AudioSource>("Sound", root.transform);
		engine.clickSound = Silence("click");
		engine.countdownSound = Silence("countdown");
		engine.goSound = Silence("go");
		engine.memberLeftSound = Silence("memberLeft");
		engine.connectedSound = Silence("connected");
		engine.lobbyConnectedSound = Silence("lobbyConnected");
		// SetGrayTimberTexture puts this gray texture on a player's woodcutter.
		engine.grayTimberTexture = Blank(Color.gray);

		// Templates: environments, the tree, the woodcutters, the grave and the shadow.
		var rip = Make("Rip", templates.transform);
		Text("RipText", rip.transform, "R.I.P.");
		var shadow = Make("ShadowTimber", templates.transform);
		// RandomizeEnvironmentIndex picks among these three by index. Each environment gets tree
		// positions for two, four and eight players, spaced tighter and scaled smaller as the
		// count grows: eight trees at 3.5 apart span -12.25 to 12.25.
		engine.environments = new[] { "Forest", "Winter", "Desert" }.Select(n =>
		{
			var env = Add<Environment>("Environment" + n, templates.transform);
			env.music = Silence("music" + n);
			env.treePosition = Positions("Tree", env.transform, 2, 8, 1);
			env.tree4_Position = Positions("Tree4_", env.transform, 4, 6, 0.8f);
			env.tree8_Position = Positions("Tree8_", env.transform, 8, 3.5f, 0.5f);
			env.groundTiles = Make("Ground", env.transform, 0, -1).transform;
			env.gradient = Positions("Gradient", env.transform, 2, 10, 1);
			env.ripPrefab = rip;
			env.shadowTimberPrefab = shadow;
			var cloud = Add<AnimationRandom>("Cloud", env.transform, 0, 8);
			cloud.anim = cloud.gameObject.AddComponent<Animation>();
			cloud.anim.clip = new AnimationClip { name = "CloudMove" };
			return env;
		}).ToArray();
		engine.treePrefab = Add<TreeManager>("Tree", templates.transform).gameObject;
		// The template objects keep the character names, which CheckAngelVsDevilAchievement
		// compares against.
		engine.lumberjacks = characters.Select(c =>
		{
			var lumberjack = Add<Lumberjack>(c.name, templates.transform);
			lumberjack.unlockType = c.unlock;
			lumberjack.unlockValue = c.value;
			var body = Make("Body", lumberjack.transform);
			lumberjack.bodyRenderer = body.AddComponent<MeshRenderer>();
			lumberjack.bodyCollider = body.AddComponent<Collider>();
			// The collider is a child body object, and LumberCollider links back to its lumberjack
			// so a hit on the body reaches it.
			lumberjack.bodyCollider.size = new Vector3(1, 0.8f, 1);
			body.AddComponent<Rigidbody>();
			body.AddComponent<LumberCollider>().lumberjack = lumberjack;
			return lumberjack;
		}).ToArray();

		// Multiplayer, local multiplayer, voice chat and the stripes.
		var scene = Add<MultiplayerScene>("MultiplayerScene", root.transform);
		var manager = Add<MultiplayerManager>("MultiplayerManager", root.transform);
		var local = Add<LocalMultiplayer>("LocalMultiplayer", root.transform);
		Add<VoiceChatManager>("VoiceChatManager", root.transform).multiplayerManager = manager;
		Add<SocialHandler>("SocialHandler", root.transform);
		// The three components share one MultiplayerScene, wired both ways through multiManager.
		engine.multiplayerScene = manager.multiplayerScene = local.multiplayerScene = scene;
		engine.localMultiplayer = local;
		scene.multiManager = manager;
		// Renames the stripe object, which was made with an empty name, and moves it under HUD. It
		// then gives the stripe count energy pieces and points labels that start at "0".
		Func<string, int, StripeManagerMulti, StripeManagerMulti> stripe = (name, count, s) =>
		{
			s.gameObject.name = name;
			s.transform.SetParent(hud, false);
			s.beginTransformPosition = Make("Begin", s.transform, -5).transform;
			s.endTransformPosition = Make("End", s.transform, 5).transform;
			s.energyStripe = Enumerable.Range(1, count).Select(i => Make("Energy" + i, s.transform).transform).ToArray();
			s.pointsLabels = Enumerable.Range(1, count).Select(i => Text(name + "Points" + i, s.transform, "0")).ToArray();
			return s;
		};
		// InitializeStripeManager compares these three by reference against
		// multiplayerScene.StripeManager and activates only the one that matches.
		engine.stripeManagerMulti = stripe("Stripe", 2, Add<StripeManagerMulti>("", root.transform));
		engine.stripeManagerMultiFour = stripe("StripeFour", 4, Add<StripeManagerMultiFour>("", root.transform));
		engine.stripeManagerMultiEight = stripe("StripeEight", 8, Add<StripeManagerMultiFour>("", root.transform));
		scene.statusMsg = Text("Status", hud);
		scene.statusDots = Text("StatusDots", hud);
		engine.rightAlignedButtonPanel = Make("RightButtons", hud).transform;

		// Touch input.
		var touch = Add<SceneTouch>("SceneTouch", root.transform);
		touch.mouseInput = Make("MouseInput", touch.transform);
		touch.win7touches = Add<Windows7TouchHandler>("Win7Touches", touch.transform);
		touch.win8touches = Add<Windows8TouchHandler>("Win8Touches", touch.transform);
		// Both platform touch handlers start inactive.
		touch.win7touches.gameObject.SetActive(false);
		touch.win8touches.gameObject.SetActive(false);
		touch.touchDebugger = Text("TouchDebugger", touch.transform, "touch debugger", false).gameObject;

		// Single-player panels.
		Text("Title", at(PanelId.TitlePanel), "Title");
		engine.pointsText = Text("Points", at(PanelId.InGamePanel), "0");
		engine.scoreText = Text("Score", at(PanelId.EndGamePanel), "0");
		Text("GameOver", at(PanelId.EndGamePanel), "Game over");

		// The avatar panel of the menu, kept running while its panel is hidden.
		var avatar = Add<AvatarPanel>("AvatarPanelScreen", ui);
		avatar.panel = panel(PanelId.AvatarPanel);
		avatar.nameValue = Name("PlayerName", at(PanelId.AvatarPanel));
		avatar.rankValue = Text("PlayerRank", at(PanelId.AvatarPanel));
		avatar.skillValue = Text("PlayerSkill", Make("SkillGroup", at(PanelId.AvatarPanel)).transform);
		avatar.avatarRenderer = Add<MeshRenderer>("PlayerAvatar", at(PanelId.AvatarPanel));
		engine.avatarPanel = avatar;

		// Lobby avatar slots, opponent presentations, the lobby and the shop.
		var defaultAvatar = Blank(new Color(0.133333337f, 0.133333337f, 0.133333337f));
		// Enum.Parse needs PanelId members AvatarPanel_1 to AvatarPanel_8 and throws if one is
		// missing. Slot 1 is the local player. isLeft holds when (i - 1) % 4 < 2, so slots 1, 2, 5
		// and 6 are on the left and slot 5 gives 4 % 4 = 0. BringInAvatarPanels uses slots 1 and 4
		// for two players.
		scene.avatarPanel = Enumerable.Range(1, 8).Select(i =>
		{
			var p = panel((PanelId)Enum.Parse(typeof(PanelId), "AvatarPanel_" + i));
			var slot = p.gameObject.AddComponent<MultiAvatarPanel>();
			slot.isLocalPlayer = i == 1;
			slot.isLeft = (i - 1) % 4 < 2;
			slot.avatarPanel = p;
			slot.screenPlacement = p.gameObject.AddComponent<EZScreenPlacement>();
			slot.avatarRenderer = new Renderer[] { Add<MeshRenderer>("Slot" + i + "Avatar", p.transform) };
			slot.avatarRamka = new Renderer[] { Add<MeshRenderer>("Slot" + i + "Frame", p.transform) };
			slot.avatarDefaultTex = defaultAvatar;
			slot.avatarName = Name("Slot" + i + "Name", p.transform);
			slot.avatarRank = Text("Slot" + i + "Rank", p.transform);
			slot.avatarSkill = Text("Slot" + i + "Skill", Make("Slot" + i + "SkillGroup", p.transform).transform);
			slot.avatarReadyText = Text("Slot" + i + "Ready", p.transform);
			slot.playerRank = Text("Slot" + i + "RankLabel", p.transform, "Rank").GetComponent<Renderer>();
			slot.playerSkill = Text("Slot" + i + "SkillLabel", p.transform, "Skill").GetComponent<Renderer>();
			slot.playerTimer = Text("Slot" + i + "Timer", p.transform, "", false);
			slot.voiceChatParent = Make("Slot" + i + "Voice", p.transform);
			// Each voice icon is a hidden text whose content is its lowercased suffix, for example
			// "talking".
			Func<string, GameObject> icon = n => Text("Slot" + i + n, slot.voiceChatParent.transform, n.ToLowerInvariant(), false).gameObject;
			slot.voiceChatOn = icon("Talking");
			slot.voiceChatOff = icon("Silent");
			slot.voiceChatWave1 = icon("Wave");
			slot.voiceChatWave2 = icon("Waves");
			slot.voiceChatIndicator = icon("VoiceChat");
			return slot;
		}).ToArray();
		// Seven opponent panels, OpponentPanel_1 to OpponentPanel_7, each driven by its own object
		// under UI.
		scene.opponentPanel = Enumerable.Range(1, 7).Select(i =>
		{
			var id = (PanelId)Enum.Parse(typeof(PanelId), "OpponentPanel_" + i);
			var opponent = Add<OpponentPanel>("Opponent" + i, ui);
			opponent.panelId = id;
			opponent.opponentPanel = panel(id);
			opponent.bestScoreText = Text("Opponent" + i + "Rank", at(id));
			opponent.winsScoreText = Text("Opponent" + i + "Skill", at(id));
			opponent.playerNameText = Name("Opponent" + i + "Name", at(id));
			opponent.playerAvatar = Add<MeshRenderer>("Opponent" + i + "Avatar", at(id));
			return opponent;
		}).ToArray();
		engine.lobbyPanel = panel(PanelId.LobbyPanel);
		// The leave button is both the lobby's hover target and engine.leaveLobbyButton. Awake
		// stores its position as the base that MoveLeaveLobbyButton shifts by -3 on x.
		engine.lobbyPanel.buttonToHover = (engine.leaveLobbyButton = Button("LeaveLobby", at(PanelId.LobbyPanel), "Leave lobby").transform).gameObject;
		scene.playNowButton = Button("PlayNowButton", at(PanelId.LobbyPanel), "Play now");
		// Only the first shop exists; ShowShopInMultiplayer uses shops[0].
		var shop = panel(PanelId.ShopPanel_1).gameObject.AddComponent<Shop>();
		shop.nameText = Text("ShopCharacter", shop.transform);
		shop.playerTimer = Text("ShopTimer", shop.transform, "", false);
		engine.shops = new[] { shop };
		Text("Message", at(PanelId.MessagePanel), "OK");

		// The warm-up, kept running while its panel is hidden.
		var warmup = Add<WarmupPanel>("Warmup", ui);
		warmup.panel = panel(PanelId.WarmupPanel);
		// Four warm-up texts, in this order: Round, RoundNumber, Countdown and GO.
		warmup.texts = new[] { ("Round", "Round"), ("RoundNumber", ""), ("Countdown", ""), ("GO", "GO") }.Select(t => Text(t.Item1, at(PanelId.WarmupPanel), t.Item2)).ToArray();
		engine.warmupPanel = warmup;

		// End panels of the two-, four- and eight-player layouts.
		engine.endPanels = new[] { (PanelId.EndMultiplayerGamePanel, 4), (PanelId.EndMultiplayerFourPanel, 4), (PanelId.EndMultiplayerEightPanel, 8) }.Select(e =>
		{
			var p = at(e.Item1);
			var end = p.gameObject.AddComponent<EndPanel>();
			end.panel = panel(e.Item1);
			Func<string, SpriteText[]> row = n => Enumerable.Range(1, e.Item2).Select(i => Text(n + i, p)).ToArray();
			end.bestTexts = row("Best");
			end.scoreTexts = row("Score");
			end.winTexts = row("Wins");
			end.winLoseTextsTransform = Make("WinLose", p).transform;
			end.winLoseTexts = Enumerable.Range(1, e.Item2).Select(i => Text("WinLose" + i, end.winLoseTextsTransform)).ToArray();
			end.pucharki = Enumerable.Range(1, e.Item2).Select(i => Text("Cup" + i, p, "cup").gameObject).ToArray();
			end.avatars = Enumerable.Range(1, e.Item2).Select(i => Add<MeshRenderer>("EndAvatar" + i, p)).ToArray();
			end.gameOverBkg = Text("MatchOver", p, "Game over").gameObject;
			end.roundOverBkg = Text("RoundOver", p, "Round over").gameObject;
			end.rankUpText = Text("RankChange", Make("RankChangeGroup", p).transform);
			return end;
		}).ToArray();

		// Local multiplayer panels.
		var taps = panel(PanelId.TapsPanel).gameObject.AddComponent<TapsPanel>();
		taps.tapsPanel = panel(PanelId.TapsPanel);
		// Four tap markers, one for each of the up to four local players.
		taps.tapObjs = Enumerable.Range(1, 4).Select(i => Text("Tap" + i, taps.transform, "tap").gameObject).ToArray();
		engine.tapsPanel = taps;
		var back = panel(PanelId.LocalMultiplayerBackButtonPanel).gameObject.AddComponent<LocalMultiplayerBackButtonPanel>();
		back.panel = panel(PanelId.LocalMultiplayerBackButtonPanel);
		back.multiBackPlacement = back.gameObject.AddComponent<EZScreenPlacement>();
		back.button = Button("BackButton", Make("BackButtonGroup", back.transform).transform, "Back");
		engine.localMultiplayerBackButtonPanel = back;

		// The search while playing alone.
		var single = panel(PanelId.SingleLobbyPanel).gameObject.AddComponent<SingleLobbyPanel>();
		single.multiplayerManager = manager;
		single.messageText = Text("SingleLobbyMessage", single.transform);
		single.joinButton = Button("JoinButton", single.transform, "Join");
		manager.singleLobbyPanel = single;

		// Options with the resolution changer, the apply countdown, the reset question and the help.
		var options = panel(PanelId.OptionsPanel).gameObject.AddComponent<OptionsPanel>();
		var res = options.gameObject.AddComponent<ResolutionChanger>();
		Func<string, string, UIButton> optionButton = (n, label) => Button(n, options.transform, label);
		options.optionsPanel = panel(PanelId.OptionsPanel);
		options.audioSource = engine.musicSource;
		// Each toggle pair's label shows the current state, so the button that turns music on
		// reads "Music: off".
		options.turnMusicOnButton = optionButton("MusicOn", "Music: off");
		options.turnMusicOffButton = optionButton("MusicOff", "Music: on");
		options.turnAudioOnButton = optionButton("SoundOn", "Sound: off");
		options.turnAudioOffButton = optionButton("SoundOff", "Sound: on");
		options.backButton = optionButton("Back", "Back");
		options.resetButton = optionButton("ResetSkill", "Reset skill");
		options.searchMultiButton = new[] { optionButton("SearchInSingleOff", "Search in single: on"), optionButton("SearchInSingleOn", "Search in single: off") };
		// The apply, resolution and window-mode buttons are shared between OptionsPanel and
		// ResolutionChanger, so both act on the same objects.
		options.applyButton = res.applyButton = optionButton("Apply", "Apply");
		options.resButtons = res.resButtons = new[] { optionButton("PreviousResolution", "<"), optionButton("NextResolution", ">") };
		options.windownedButton = res.windownedButton = new[] { optionButton("FullScreen", "Windowed"), optionButton("Windowed", "Full screen") };
		options.resChanger = res;
		res.optionsPanel = options;
		res.resolutionText = Text("Resolution", options.transform);
		// ApplyPanel and ResolutionChanger point at each other, and the countdown text lives on
		// the apply panel.
		var apply = panel(PanelId.ApplyPanel).gameObject.AddComponent<ApplyPanel>();
		apply.resChanger = res;
		apply.warningText = Text("ApplyCountdown", apply.transform);
		res.applyPanel = apply;
		options.warningText = Text("ResetQuestion", at(PanelId.ResetPanel));
		options.resetYesButton = Button("ResetYes", at(PanelId.ResetPanel), "Yes").transform;
		options.resetNoButton = Button("ResetNo", at(PanelId.ResetPanel), "No").transform;
		var gameOptions = panel(PanelId.MenuOptionsPanel).gameObject.AddComponent<GameOptionsPanel>();
		gameOptions.optionsPanel = panel(PanelId.MenuOptionsPanel);
		gameOptions.audioSource = engine.musicSource;
		gameOptions.turnMusicOnButton = Button("GameMusicOn", gameOptions.transform, "Music: off");
		gameOptions.turnMusicOffButton = Button("GameMusicOff", gameOptions.transform, "Music: on");
		gameOptions.turnAudioOnButton = Button("GameSoundOn", gameOptions.transform, "Sound: off");
		gameOptions.turnAudioOffButton = Button("GameSoundOff", gameOptions.transform, "Sound: on");
		gameOptions.backButton = Button("GameBack", gameOptions.transform, "Back");
		var help = panel(PanelId.HelpPanel).gameObject.AddComponent<HelpPanel>();
		help.nextBtn = Button("HelpNext", help.transform, "Next");
		help.prevBtn = Button("HelpPrevious", help.transform, "Previous");
		// Three help pages as UIPanels under the help panel; only the first starts active.
		var pages = Enumerable.Range(1, 3).Select(i => Add<UIPanel>("HelpPage" + i, help.transform)).ToArray();
		for (int i = 0; i < 3; i++)
		{
			Text("HelpText" + (i + 1), pages[i].transform, "Help page " + (i + 1));
			pages[i].gameObject.SetActive(i == 0);
		}
		help.helpPanel_1 = pages[0];
		help.helpPanel_2 = pages[1];
		help.helpPanel_3 = pages[2];

		// Activation runs Awake and Start on everything under root, with every reference set above
		// already in place.
		root.SetActive(true);
	}
}
