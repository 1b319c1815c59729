// What the game's scene files would hold: the objects of "Menu", "Castle" and "Field", their serialized
// references, prefab templates and persistent listeners. Art and sound are blank placeholders.
using System;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Class = CharacterSelectionData.CharacterClass;

/// <summary>
/// Register must run before the first LoadScene. Each builder then runs whenever its scene loads
/// and makes a fresh set of objects. The three static assets are made once and shared by every
/// scene. In particular, one CharacterSelectionData object is given to CharacterSelect in Castle
/// and to the player, GameManager and PauseMenu in Field, so the same data object reaches both
/// scenes.
/// </summary>
static class Scenes
{
    static CharacterSelectionData selection;
    static Sprite blank;
    static AudioClip silence;

    public static void Register()
    {
        selection = ScriptableObject.CreateInstance<CharacterSelectionData>();
        // A 4 by 4 pixel rect at 4 pixels per unit with a centred pivot makes a sprite one world
        // unit wide, so a renderer's size in units equals its scale.
        blank = Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 4f);
        silence = new AudioClip { name = "Silence" };
        Engine.RegisterScene("Menu", Menu);
        Engine.RegisterScene("Castle", Castle);
        Engine.RegisterScene("Field", Field);
    }

    static void Menu()
    {
        Transform canvas = Ui();
        // Fill puts every still-null GameObject, engine component or entry field of MainMenu on
        // new children of the menu object itself.
        MainMenu menu = Add<MainMenu>(canvas, "MainMenu");
        Fill(menu, menu.transform);
        // The menu music sits at the scene root, outside the canvas, with the looping silent clip.
        AudioSource music = Add<AudioSource>(null, "PersistentMenuAudio");
        music.clip = silence;
        music.loop = true;
        music.gameObject.AddComponent<PersistentMenuAudio>();
    }

    static void Castle()
    {
        Transform canvas = Ui();
        CharacterSelect select = Add<CharacterSelect>(canvas, "CharacterSelect");
        Transform root = select.transform;
        // Set writes a field by name, private ones included, and throws MissingFieldException if
        // the class has no such field, so a renamed field stops the scene build here.
        Set(select, "selectionData", selection);
        // Set returns the value it stored, so one expression makes the node, assigns it and uses
        // its transform as a parent.
        Transform modeRow = Set(select, "modeRow", Node(root, "modeRow").gameObject).transform;
        // These named fields are filled under the mode row first. The unrestricted Fill(select,
        // root) below skips them because they are no longer null.
        Fill(select, modeRow, "modeSectionLabelText", "normalModeButton", "normalModeOutline", "insaneModeButton", "insaneModeOutline");
        Add<TextMeshProUGUI>(Set(select, "classSectionLabel", Node(root, "classSectionLabel").gameObject).transform, "PickedClassLabel");
        Transform classRow = Set(select, "classRow", Node(root, "classRow").gameObject).transform;
        // Makes one card per class under classRow, named like ClassButton_Warrior. Each card holds
        // the entry's button, images and outline, and its texts are children.
        Set(select, "classButtons", new[] { Class.Warrior, Class.Rogue, Class.Mage }
            .Select(c => Entry(new CharacterSelect.ClassButtonEntry { characterClass = c }, classRow, "ClassButton_" + c)).ToArray());
        Transform specs = Set(select, "specContainer", Node(root, "specContainer").gameObject).transform;
        // Six spec cards, two per class, each with its own circle colour.
        Set(select, "specButtons", new[]
        {
            Spec(specs, Class.Warrior, "Axe", new Color(0.85f, 0.2f, 0.15f)), Spec(specs, Class.Warrior, "Shield", new Color(0.8f, 0.65f, 0.3f)),
            Spec(specs, Class.Rogue, "Bow", new Color(0.3f, 0.75f, 0.3f)), Spec(specs, Class.Rogue, "Dagger", new Color(0.6f, 0.3f, 0.8f)),
            Spec(specs, Class.Mage, "Fire", new Color(1f, 0.5f, 0.1f)), Spec(specs, Class.Mage, "Frost", new Color(0.4f, 0.7f, 1f)),
        });
        Fill(select, root);
        // The back button calls OnBackClicked through a persistent listener, as one set in the
        // editor would.
        NewButton(root, "backButton").onClick.AddPersistentListener(new UnityAction(select.OnBackClicked));
    }

    static CharacterSelect.SpecButtonEntry Spec(Transform container, Class characterClass, string spec, Color color)
    {
        // NewButton gives the card an Image as target graphic and a text child named SpecNameText.
        // GetComponentInChildren below finds that text. buttonImage is the card's own Image, not
        // the one on the SpecCircle child.
        Button card = NewButton(container, "SpecButton_" + spec, "SpecNameText");
        return new CharacterSelect.SpecButtonEntry
        {
            characterClass = characterClass, specName = spec, circleColor = color, button = card,
            outline = card.gameObject.AddComponent<Outline>(), buttonImage = card.GetComponent<Image>(),
            circleImage = Add<Image>(card.transform, "SpecCircle"), nameText = card.GetComponentInChildren<TextMeshProUGUI>(),
        };
    }

    static void Field()
    {
        Camera camera = Add<Camera>(null, "Main Camera");
        camera.tag = "MainCamera";
        // With size 10, the view is 20 units high and, at 16:9, about 35.6 units wide, centred on
        // the origin.
        camera.orthographicSize = 10f;
        camera.transform.position = new Vector3(0f, 0f, -10f);
        AudioSource bgm = Add<AudioSource>(null, "BGM");
        bgm.clip = silence;
        bgm.loop = true;

        // Templates: active objects under an inactive holder never run; their copies start active.
        Transform prefabs = Node(null, "Prefabs");
        prefabs.gameObject.SetActive(false);

        PlayerController player = Add<PlayerController>(null, "Player");
        player.transform.position = new Vector3(-10f, 0f, 0f);
        Set(player, "selectionData", selection);
        Set(player, "activeSpell", PlayerController.ActiveSpellId.None); // no spell until the level-1 spell draft
        Set(player, "chosenSpellId", UpgradeId.None);
        Set(player, "spriteRenderer", Art(player.transform));
        // The rigidbody is stored in the player's rb field and made kinematic, and the player's
        // collider is a trigger.
        Rigidbody2D body = Set(player, "rb", player.gameObject.AddComponent<Rigidbody2D>());
        body.bodyType = RigidbodyType2D.Kinematic;
        player.gameObject.AddComponent<BoxCollider2D>().isTrigger = true;
        // The two projectile templates differ only in collider shape: a box for Projectile and a
        // circle for ProjectileCircle.
        Set(player, "projectilePrefab", Projectile<BoxCollider2D>(prefabs, "Projectile"));
        Set(player, "projectileCirclePrefab", Projectile<CircleCollider2D>(prefabs, "ProjectileCircle"));
        PetGobbo pet = Add<PetGobbo>(prefabs, "PetGobbo");
        Art(pet.transform);
        Fill(pet, pet.transform);
        Set(player, "petGobboPrefab", pet.gameObject);
        // Filling the player last leaves every field set above untouched, since Fill only writes
        // fields that are still null.
        Fill(player, player.transform);

        treespawner trees = Add<treespawner>(null, "treespawner");
        Set(trees, "treePrefab", Tree(prefabs, "Tree", false));
        Set(trees, "insideTreePrefab", Tree(prefabs, "InsideTree", true));

        Transform hud = Ui();
        GameManager game = Add<GameManager>(null, "GameManager");
        // Makes five enemy templates, one per GobboType. Each has a sprite, a box collider that is
        // not a trigger, and its gobboType field set.
        Set(game, "goblinPrefab", Gobbo(prefabs, "Goblin", GobboType.Normal));
        Set(game, "cartGoblinPrefab", Gobbo(prefabs, "CartGoblin", GobboType.Fast));
        Set(game, "ogreGoblinPrefab", Gobbo(prefabs, "OgreGoblin", GobboType.Slow));
        Set(game, "bossPrefab", Gobbo(prefabs, "Boss", GobboType.Boss));
        Set(game, "lootGobboPrefab", Gobbo(prefabs, "LootGobbo", GobboType.Loot));
        Set(game, "player", player);
        Set(game, "selectionData", selection);
        Transform gameOver = Set(game, "gameOverPanel", Node(hud, "gameOverPanel").gameObject).transform;
        // The three game-over fields are made under gameOverPanel. The later Fill(game, hud) puts
        // the remaining null fields directly under the HUD canvas.
        Fill(game, gameOver, "gameOverStatsText", "restartButton", "returnToMenuButton");
        // The auto button carries its own label, image and outline.
        Button auto = Set(game, "autoModeToggleButton", NewButton(hud, "autoModeToggleButton", "autoModeToggleText"));
        // This is the same Image that NewButton added as the button's target graphic.
        Set(game, "autoModeToggleImage", auto.GetComponent<Image>());
        Set(game, "autoModeToggleOutline", auto.gameObject.AddComponent<Outline>());
        Fill(game, hud);
        NewButton(hud, "boomButton").onClick.AddPersistentListener(new UnityAction(player.UseKillAllGobbos));

        // Starts active: its Awake must run at load (it hides the panel), before the first draft.
        UpgradeUI upgrades = Set(game, "upgradeUI", Add<UpgradeUI>(hud, "UpgradeUI"));
        // panelRoot is the UpgradeUI object itself, with the card grid and the replace popup as
        // its children.
        Set(upgrades, "panelRoot", upgrades.gameObject);
        Transform grid = Set(upgrades, "gridLayout", Add<GridLayoutGroup>(upgrades.transform, "gridLayout")).transform;
        // Six card entries under the grid, named card1 to card6 after their fields.
        Fill(upgrades, grid, "card1", "card2", "card3", "card4", "card5", "card6");
        Transform popup = Set(upgrades, "replaceItemPopup", Node(upgrades.transform, "replaceItemPopup").gameObject).transform;
        Fill(upgrades, popup, "replaceItemPopupText", "replaceItemNoButton", "replaceItemYesButton");
        Fill(upgrades, upgrades.transform);

        PauseMenu pause = Add<PauseMenu>(hud, "PauseMenu");
        Set(pause, "player", player);
        Set(pause, "selectionData", selection);
        Set(pause, "bgmAudioSource", bgm);
        Set(pause, "fieldBgmClip", silence);
        // The menu and dungeon themes are separate blank clips told apart only by name.
        // fieldBgmClip is the shared silent clip that bgm already holds.
        Set(pause, "menuBgmClip", new AudioClip { name = "MenuTheme" });
        Set(pause, "dungeonBgmClip", new AudioClip { name = "DungeonTheme" });
        Fill(pause, pause.transform, "menuButton", "weatherShadowImage");
        WikiManager wiki = Set(pause, "wikiManager", Wiki(pause.transform));
        // PauseMenu gets the same Button object that Wiki filled on the WikiManager.
        Set(pause, "closeWikiButton", Get<Button>(wiki, "closeWikiButton"));
        Transform panel = Set(pause, "pausePanel", Node(pause.transform, "pausePanel").gameObject).transform;
        Transform confirm = Set(pause, "endRunConfirmation", Node(panel, "endRunConfirmation").gameObject).transform;
        // These two confirmation buttons are made by name only and get no listeners here.
        NewButton(confirm, "NoButton");
        NewButton(confirm, "IunderstandButton");
        Fill(pause, panel);
        // Get reads back buttons that the Fill above created for these fields. A missing field
        // throws MissingFieldException.
        Get<Button>(pause, "fpsToggleButton").onClick.AddPersistentListener(new UnityAction(pause.ToggleFpsCounter));
        Get<Button>(pause, "autoSkipItemToggleButton").onClick.AddPersistentListener(new UnityAction(pause.ToggleAutoSkipItem));
        // Ten setting rows, each a plain button with a text child and no listener.
        foreach (string row in new[] { "CastleHealthToggle", "TimeCounterToggle", "LevelCounterToggle", "WaveCounterToggle", "GobbosLeftToggle",
                                       "SpellCooldownToggle", "ItemStatusToggle", "KillCounterToggle", "UiButtonsToggle", "ExpBarToggle" })
            NewButton(panel, row);
    }

    // The wiki's nine category pages whose buttons the code does not make (Items, Etc and Achievements it makes itself).
    static WikiManager Wiki(Transform parent)
    {
        WikiManager wiki = Add<WikiManager>(parent, "WikiManager");
        Transform main = Set(wiki, "mainWikiPanel", Node(wiki.transform, "mainWikiPanel").gameObject).transform;
        Transform nav = Add<HorizontalLayoutGroup>(main, "NavRow").transform;
        Transform content = Node(main, "ContentArea");
        foreach ((string page, UnityAction show) in new (string, UnityAction)[]
        {
            ("Characters", wiki.ShowCharacters), ("Spells", wiki.ShowSpells), ("SpellUpgrades", wiki.ShowSpellUpgrades),
            ("ClassUpgrades", wiki.ShowClassUpgrades), ("Status", wiki.ShowStatus), ("Secondary", wiki.ShowSecondary),
            ("Upgrades", wiki.ShowUpgrades), ("Mutators", wiki.ShowMutators), ("Enemies", wiki.ShowEnemies),
        })
        {
            // The panel field name is the page name with its first letter lowered, so
            // SpellUpgrades gives spellUpgradesPanel.
            string field = char.ToLowerInvariant(page[0]) + page.Substring(1) + "Panel";
            Set(wiki, field, Add<TextMeshProUGUI>(content, field).gameObject);
            // Nav buttons are named like CharactersButton and call the matching Show method.
            NewButton(nav, page + "Button").onClick.AddPersistentListener(show);
        }
        Fill(wiki, main, "closeWikiButton");
        return wiki;
    }

    static GameObject Gobbo(Transform prefabs, string name, GobboType type)
    {
        Enemy enemy = Add<Enemy>(prefabs, name);
        Art(enemy.transform);
        enemy.gameObject.AddComponent<BoxCollider2D>();
        Set(enemy, "gobboType", type);
        return enemy.gameObject;
    }

    static GameObject Projectile<TCollider>(Transform prefabs, string name) where TCollider : Collider2D
    {
        Projectile projectile = Add<Projectile>(prefabs, name);
        Art(projectile.transform);
        projectile.gameObject.AddComponent<TCollider>().isTrigger = true;
        projectile.gameObject.AddComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Kinematic;
        return projectile.gameObject;
    }

    static GameObject Tree(Transform prefabs, string name, bool inside)
    {
        treescript tree = Add<treescript>(prefabs, name);
        Set(tree, "isInside", inside);
        // Trunk and crown are separate sprite children, half a unit below and above the tree's
        // origin.
        Art(Node(tree.transform, "Trunk")).transform.localPosition = new Vector3(0f, -0.5f, 0f);
        Art(Node(tree.transform, "Crown")).transform.localPosition = new Vector3(0f, 0.5f, 0f);
        return tree.gameObject;
    }

    // The UI root of a scene (a canvas) and the scene's EventSystem.
    static Transform Ui()
    {
        Add<EventSystem>(null, "EventSystem");
        Canvas canvas = Add<Canvas>(null, "Canvas");
        // The stub turns the canvas's Transform into a RectTransform, so Node gives every UI child
        // a RectTransform as well.
        canvas.gameObject.AddComponent<RectTransform>();
        return canvas.transform;
    }

    // Fills each null serialized field (all, or the named ones) that a scene object would fill: a blank sprite or
    // clip, or a new object named after the field under `under` for a GameObject, a uGUI/engine component or a
    // [Serializable] entry. Game scripts, arrays and data stay as set before.
    static void Fill(object target, Transform under, params string[] only)
    {
        foreach (FieldInfo f in Fields(target.GetType()))
        {
            // && binds tighter than ||. A field is skipped when a name list is given and lacks it,
            // or when the field already holds a live value.
            if (only.Length > 0 && !only.Contains(f.Name) || !IsNull(f.GetValue(target))) continue;
            Type type = f.FieldType;
            object value = type == typeof(Sprite) ? blank
                : type == typeof(AudioClip) ? silence
                : type == typeof(GameObject) ? Node(under, f.Name).gameObject
                : typeof(Component).IsAssignableFrom(type) && type.Assembly == typeof(Component).Assembly && !type.IsAbstract
                    ? Existing(under, f.Name, type) ?? (type == typeof(Button) ? NewButton(under, f.Name) : Node(under, f.Name).gameObject.AddComponent(type))
                : type.IsClass && !type.IsArray && !typeof(UnityEngine.Object).IsAssignableFrom(type)
                  && type.IsDefined(typeof(SerializableAttribute), false) && type.Assembly == typeof(GameManager).Assembly
                    ? Entry(Activator.CreateInstance(type), under, f.Name)
                : null;
            if (value != null) f.SetValue(target, value);
        }
    }

    // A [Serializable] entry (a card): one object named `name` holds its root, button, outline and images; its texts are children.
    static T Entry<T>(T entry, Transform under, string name)
    {
        GameObject box = Node(under, name).gameObject;
        foreach (FieldInfo f in Fields(entry.GetType()))
        {
            // Fields already set, such as the characterClass given by the caller, are kept.
            if (!IsNull(f.GetValue(entry))) continue;
            Type type = f.FieldType;
            if (type == typeof(GameObject)) f.SetValue(entry, box);
            else if (typeof(TMP_Text).IsAssignableFrom(type)) f.SetValue(entry, Add(box.transform, f.Name, type));
            else if (typeof(Component).IsAssignableFrom(type)) f.SetValue(entry, box.GetComponent(type) ?? box.AddComponent(type));
        }
        return entry;
    }

    /// <summary>
    /// The label defaults to the button name plus Text, so boomButton gets boomButtonText. A text
    /// object of that name already under the parent is moved into the button with its local values.
    /// Otherwise a new one is made.
    /// </summary>
    static Button NewButton(Transform parent, string name, string label = null)
    {
        Button button = Add<Button>(parent, name);
        button.targetGraphic = button.gameObject.AddComponent<Image>();
        Transform text = parent.Find(label ?? name + "Text");
        if (text != null && text.GetComponent<TextMeshProUGUI>() != null) text.SetParent(button.transform, false);
        else Add<TextMeshProUGUI>(button.transform, label ?? name + "Text");
        return button;
    }

    static SpriteRenderer Art(Transform t)
    {
        SpriteRenderer renderer = t.gameObject.AddComponent<SpriteRenderer>();
        renderer.sprite = blank;
        return renderer;
    }

    /// <summary>
    /// A null parent makes a scene root. Under a RectTransform parent, the child gets its own
    /// RectTransform before parenting, and its local values are kept.
    /// </summary>
    static Transform Node(Transform parent, string name)
    {
        var go = new GameObject(name);
        if (parent == null) return go.transform;
        if (parent is RectTransform) go.AddComponent<RectTransform>();
        go.transform.SetParent(parent, false);
        return go.transform;
    }

    static T Add<T>(Transform parent, string name) where T : Component => (T)Add(parent, name, typeof(T));
    static Component Add(Transform parent, string name, Type type) => Node(parent, name).gameObject.AddComponent(type);

    /// <summary>
    /// Searches the whole subtree depth first, inactive objects included, and returns the first
    /// object of this name that carries the type.
    /// </summary>
    static Component Existing(Transform under, string name, Type type)
        => under.GetComponentsInChildren<Transform>(true).Where(t => t.name == name).Select(t => t.GetComponent(type)).FirstOrDefault(c => c != null);

    /// <summary>
    /// A destroyed engine object is not a null reference, but it compares equal to null through the
    /// engine's == operator, so both count as empty.
    /// </summary>
    static bool IsNull(object value) => value == null || value is UnityEngine.Object o && o == null;

    /// <summary>
    /// Picks the fields Unity serializes: public or [SerializeField], not [NonSerialized] and not
    /// readonly.
    /// </summary>
    static FieldInfo[] Fields(Type type)
        => type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(f => !f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField)))).ToArray();

    static FieldInfo Field(object target, string name) => target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
        ?? throw new MissingFieldException(target.GetType().Name, name);

    static T Set<T>(object target, string name, T value)
    {
        Field(target, name).SetValue(target, value);
        return value;
    }

    static T Get<T>(object target, string name) => (T)Field(target, name).GetValue(target);
}
