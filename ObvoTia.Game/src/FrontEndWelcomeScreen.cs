/*
 * Drives the title screen as a small state machine held in step. It shows a loading bar while
 * sound banks and content build, fades out, and then either waits for a key press or asks for a
 * login. The buttons wired in Start only change step or submit the form. Update reads step every
 * frame to toggle containers, animate the language flags and hand off to the front end.
 * SubmitLogin and SubmitRegistration check the form, encrypt the password and send it to the
 * content server, while isCommunicating and lastRequestSent let Update lock the form and detect a
 * timeout.
 */
using ContentServer.API.Items;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using ObvoTia.Shared.Encryption;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class FrontEndWelcomeScreen : MonoBehaviour
{
    public float timeOut = 5f;
    public float timeBeforeAppears = 1f;


    public Button offlineButton;
    public Button registerButton;
    public Button cancelCodeButton;
    public Button submitButton;
    public TextMeshProUGUI bigTitle;
    public TextMeshProUGUI loadedResourceText;
    public GameObject pressStartContainer;
    public GameObject registerContainer;
    public GameObject loadingLogo;
    public TMP_InputField loginTextMesh;
    public TMP_InputField passwordTextMesh;
    public TextMeshProUGUI passworStarsDisplay;
    public TextMeshProUGUI registerBadText;
    public CanvasGroup canvasGroup;
    public FrontEnd frontEnd;
    public RectTransform bankLoadingSlider;
    public GameObject bankLoadingContainer;
    public TextMeshProUGUI formHint;
    public TextMeshProUGUI gameMakerText;
    public Transform languageBar;
    public GameObject flagExample;
    public Image formLogo;
    public bool isSteamMissing;
    public bool hasIntegrityCheckFailed;
    private ELoginStep step;
    private bool isCommunicating;
    private bool isTransitioningOutOfLoading;
    private DateTime lastRequestSent;
    /// <summary>
    /// True once more than timeOut seconds have passed since the last request. lastRequestSent
    /// starts at DateTime.MinValue, so this is already true before any request is sent, and every
    /// use pairs it with isCommunicating.
    /// </summary>
    private bool timedOut => (DateTime.Now - lastRequestSent).TotalSeconds > timeOut;

    /// <summary>
    /// Maps each language to the outline and flag images of its button. RecreateLanguageButtons
    /// fills it and Update indexes it, and indexing throws for any language that is not in it.
    /// </summary>
    public Dictionary<Language, (Image outline, Image flag)> flagOutlines = new Dictionary<Language, (Image outline, Image flag)>();

    private void Start()
    {
        // Both form modes share one submit button, and the current step picks which request is
        // sent.
        submitButton.onClick.AddListener(() =>
        {
            if (step == ELoginStep.REGISTRATION)
                SubmitRegistration();
            else
                SubmitLogin();
        });

        // Skips login: the network is forced offline and the screen goes straight to the
        // press-any-key state.
        offlineButton.onClick.AddListener(() =>
        {
            Game.network.forceOffline = true;
            step = ELoginStep.OK;
        });

        registerButton.onClick.AddListener(() =>
        {
            step = ELoginStep.REGISTRATION;
        });

        cancelCodeButton.onClick.AddListener(() =>
        {
            step = ELoginStep.TOKEN_REQUIRED;
        });

        passwordTextMesh.onValueChanged.AddListener((string str) =>
        {
            // Mirrors the password as one asterisk per character, so "abc" shows as "***".
            passworStarsDisplay.text = string.Join("", Enumerable.Range(0, str.Length).Select(o => '*'));
        });

        loginTextMesh.onSubmit.AddListener((a) =>
        {
            // Pressing enter in the login field moves focus to the password field instead of
            // submitting.
            passwordTextMesh.Select();
        });

        languageBar.gameObject.SetActive(false);

        // The listeners above are registered even on the error screens. On those screens the
        // credits line stays hidden, and Update keeps it hidden every frame.
        if (isSteamMissing || hasIntegrityCheckFailed)
        {
            gameMakerText.gameObject.SetActive(false);
            return;
        }

        gameMakerText.text = Localization.Get("credits/a_game_by").Format(new object[] { "CONTACT@STUDIO.EXAMPLE" });
        gameMakerText.gameObject.SetActive(true);
    }
    private void OnEnable()
    {
        // The screen starts transparent each time it is enabled, and the loading branch of Update
        // sets it back to 1 while resources load.
        canvasGroup.alpha = 0;
        registerBadText.text = "";
    }

    /// <summary>
    /// Rebuilds one flag button per localized language from the flagExample template and resets
    /// flagOutlines to match. Each button switches the language, stores it in the options and
    /// writes the options to disk.
    /// </summary>
    private void RecreateLanguageButtons()
    {     
        flagOutlines.Clear();
        // Detaching the template first keeps it out of the children destroyed below, and it is put
        // back under the bar afterwards.
        flagExample.transform.parent = null;    
        while (languageBar.childCount > 0)
        {
            GameObject.Destroy(languageBar.GetChild(0).gameObject);
        }
        flagExample.transform.parent = languageBar;
        
        foreach (Language lang in Localization.GetLanguages())
        {
            GameObject go = GameObject.Instantiate(flagExample, languageBar);

            Button b = go.GetComponentInChildren<Button>();

            flagOutlines.Add(lang, (go.GetComponent<Image>(), b.image));

            b.onClick.AddListener(() =>
            {
                SoundPlayer.Play("sfx_ui_light_confirm", SoundPlayer.EChannelType.SFX, 1f, 1f, false);
                Localization.SetLanguage(lang.name);
                Game.options.languageName = lang.name;
                Disk.WriteOptions();
            });

            b.image.sprite = lang.logo;

            // Each clone is activated explicitly, so an inactive template still gives visible
            // buttons.
            go.SetActive(true);
        }
    }

    private void Update()
    {
        // The error screens are applied again every frame and return before the step machine runs,
        // so the screen never leaves them.
        if (isSteamMissing)
        {
            bigTitle.fontSize = 80;
            bigTitle.lineSpacing = 25;
            bigTitle.text = "Steam is missing\nSteam est introuvable\nSTEAMがありません\nSteam nicht gefunden\nA Steam nem található";
            registerContainer.SetActive(false);
            pressStartContainer.SetActive(false);
            bankLoadingContainer.SetActive(false);
            gameMakerText.gameObject.SetActive(false);
            return;
        }

        if (hasIntegrityCheckFailed)
        {
            bigTitle.fontSize = 70;
            bigTitle.lineSpacing = 25;
            bigTitle.text = "Disk read error\nDonnées corrompues\nFestplattenlesefehler\nLemezhiba";
            registerContainer.SetActive(false);
            pressStartContainer.SetActive(false);
            bankLoadingContainer.SetActive(false);
            gameMakerText.gameObject.SetActive(false);
            return;
        }

        bool register = false;
        bool pressAnyKey = false;
        bool loading = false;

        // The flag buttons are only built when loading finishes, so flags are animated only
        // outside LOADING_BANK.
        if (step != ELoginStep.LOADING_BANK)
        {
            foreach(Language lang in Localization.GetLanguages())
            {
                // The selected flag's outline spins at +40 degrees per second and the flag itself
                // at -40. The flag's scale pulses between 0.8 and 1.2 with a sine at 5 radians per
                // second, about once every 1.26 seconds. All other flags are reset to rest.
                flagOutlines[lang].outline.enabled = lang == Localization.currentLanguage;
                flagOutlines[lang].outline.rectTransform.localEulerAngles = lang != Localization.currentLanguage ? Vector3.zero : Vector3.forward * Time.time * 40;
                flagOutlines[lang].flag.rectTransform.localEulerAngles = lang != Localization.currentLanguage ? Vector3.zero : -Vector3.forward * Time.time * 40;
                flagOutlines[lang].flag.rectTransform.localScale = Vector3.one * (lang != Localization.currentLanguage ? 1.0f : 1 + Mathf.Sin(Time.time * 5) * 0.2f);
            }
        }   

        // After the fade-out, the canvas fades back in at one alpha unit per second, so a full
        // fade-in takes about one second.
        if (isTransitioningOutOfLoading)
        {
            canvasGroup.alpha = Mathf.Clamp(canvasGroup.alpha + Time.deltaTime, 0, 1);
        }

        switch (step)
        {
            case ELoginStep.LOADING_BANK:
                {
                    loading = true;
                    // Loading counts as over only when the sound banks are loaded and no content
                    // is building.
                    if (SoundPlayer.IsLoaded && !Disk.IsBuildingContent)
                    {
                        if (!isTransitioningOutOfLoading)
                        {
                            // Starting from alpha 1, this fade takes about one second. Once alpha
                            // reaches 0, the next frame runs the else branch, and only once,
                            // because that branch changes step.
                            canvasGroup.alpha -= Time.deltaTime;
                            if (canvasGroup.alpha <= 0)
                                isTransitioningOutOfLoading = true;
                        } else
                        {
                            // The fade-in above has already added deltaTime this frame, so alpha
                            // is reset to 0 here.
                            canvasGroup.alpha = 0;

                            RecreateLanguageButtons();

                            bigTitle.SetText("ObvoTia");
                            bigTitle.enabled = false;
                            bigTitle.enabled = true;

                            // The press-any-key state is chosen only after timeBeforeAppears
                            // seconds of play time, and only if the player is logged in or the
                            // content server is unavailable; otherwise the login form is shown.
                            // This check runs once. A logged-in player who reaches it early gets
                            // the form, and the TOKEN_REQUIRED case then moves on to OK when it
                            // sees isLoggedIn.
                            if (Time.time > timeBeforeAppears && (Game.network.isLoggedIn || !Game.network.isContentServerAvailable))
                            {
                                step = ELoginStep.OK;
                                languageBar.gameObject.SetActive(false);
                                gameMakerText.gameObject.SetActive(true);
                            } else
                            {
                                step = ELoginStep.TOKEN_REQUIRED;
                                languageBar.gameObject.SetActive(true);
                                gameMakerText.gameObject.SetActive(false);
                            }
                        }    
                        
                    } else
                    {
                        bigTitle.text = Localization.Get("FRONTEND/LOADING");
                        loadedResourceText.text = Disk.IsBuildingContent ? Disk.LastBuiltAsset : SoundPlayer.LastLoadedSound;
                        canvasGroup.alpha = 1;
                        // The bar follows content building first and sound loading second, each as
                        // 0..1 progress mapped onto 600 units.
                        float sizeX = 600f * (Disk.IsBuildingContent ? Disk.ContentBuildingProgression : SoundPlayer.LoadingProgression);
                        // A lower target snaps the bar down at once, while a higher one eases
                        // toward it. From 0 toward a target of 300 with a deltaTime of 0.016, one
                        // frame moves the bar 300 × 0.048 = 14.4 units.
                        bankLoadingSlider.sizeDelta = new Vector2(bankLoadingSlider.sizeDelta.x > sizeX ? sizeX : Mathf.Lerp(bankLoadingSlider.sizeDelta.x, sizeX, 3f * Time.deltaTime), bankLoadingSlider.sizeDelta.y);
                    }

                
                    break;
                }
            case ELoginStep.OK:
                {
                    loadingLogo.SetActive(false);
                    pressAnyKey = true;

                    if (Input.anyKeyDown)
                    {
                        // Returning here also skips the container updates at the end of Update for
                        // this frame.
                        if (frontEnd.isParalyzed) return;

                        frontEnd.GoToMain();
                    }

                    languageBar.gameObject.SetActive(false);
                    gameMakerText.gameObject.SetActive(true);
                    break;
                }
            case ELoginStep.REGISTRATION:
                {
                    register = true;
                    formHint.text = Localization.Get("frontend/register_login_password");
                    formLogo.gameObject.SetActive(true);

                    offlineButton.gameObject.SetActive(false);

                    // Timed out case.
                    if (timedOut && isCommunicating)
                    {
                        // Clearing isCommunicating unlocks the form on the next frame. The early
                        // return leaves the containers as they were for this frame.
                        isCommunicating = false;
                        registerBadText.text = Localization.Get("Errors/TIMED_OUT");
                        return;
                    }

                    cancelCodeButton.gameObject.SetActive(true);
                    submitButton.gameObject.SetActive(true);

                    // While a request is pending, the fields are locked and the submit button is
                    // hidden, so a second request can't be sent from the form.
                    if (isCommunicating)
                    {
                        loadingLogo.SetActive(true);
                        loginTextMesh.interactable = false;
                        passwordTextMesh.interactable = false;

                        submitButton.gameObject.SetActive(false);
                        
                        languageBar.gameObject.SetActive(false);
                        gameMakerText.gameObject.SetActive(true);
                    }
                    else
                    {
                        loadingLogo.SetActive(false);
                        loginTextMesh.interactable = true;
                        passwordTextMesh.interactable = true;

                        submitButton.gameObject.SetActive(true);

                        languageBar.gameObject.SetActive(true);
                        gameMakerText.gameObject.SetActive(false);
                    }
                    break;
                }
            case ELoginStep.TOKEN_REQUIRED:
                {
                    register = true;
                    formHint.text = Localization.Get("frontend/enter_login_password");
                    formLogo.gameObject.SetActive(false);

                    offlineButton.gameObject.SetActive(true);
                    registerButton.gameObject.SetActive(true);
                    submitButton.gameObject.SetActive(true);

                    cancelCodeButton.gameObject.SetActive(false);

                    languageBar.gameObject.SetActive(true);
                    gameMakerText.gameObject.SetActive(false);

                    // Unlike registration, a timed-out login clears the pending flag without
                    // showing any message.
                    if (timedOut && isCommunicating)
                    {
                        isCommunicating = false;
                        return;
                    }

                    if (isCommunicating)
                    {
                        loadingLogo.SetActive(true);
                        loginTextMesh.interactable = false;
                        passwordTextMesh.interactable = false;

                        submitButton.gameObject.SetActive(false);
                    }
                    else
                    {
                        loadingLogo.SetActive(false);
                        loginTextMesh.interactable = true;
                        passwordTextMesh.interactable = true;

                        submitButton.gameObject.SetActive(true);
                    }
                    // Whenever the network reports a login, the form gives way to the
                    // press-any-key state.
                    if (Game.network.isLoggedIn)
                    {
                        step = ELoginStep.OK;
                    }
                    break;
                }
        }

        registerContainer.SetActive(register);
        pressStartContainer.SetActive(pressAnyKey);
        bankLoadingContainer.SetActive(loading);
    }

    /// <summary>
    /// Checks the form, encrypts the password and asks the content server to create the account. On
    /// success it stores the returned token with the typed login as the player name and moves to
    /// OK; on failure it shows the server's message.
    /// </summary>
    private void SubmitRegistration()
    {
        // The login is lowercased, stripped of newlines and trimmed before the length check, so "
        // Bob\n" becomes "bob", which has 3 characters and is rejected.
        string login = loginTextMesh.text.ToLower().Replace("\n", "").Trim();
        string password = passwordTextMesh.text;

        registerBadText.text = "";

        if (login.Length < 4 || login.Length > 64)
        {
            registerBadText.text = Localization.Get("errors/WRONG_LOGIN_LENGTH");
            return;
        }

        // Both the character count and the UTF-8 byte count are capped at 200. For example, 100
        // characters of three bytes each make 300 bytes and are rejected.
        if (password.Length < 4 || password.Length > 200 || Encoding.UTF8.GetBytes(password).Length > 200)
        {
            registerBadText.text = Localization.Get("errors/WRONG_PASSWORD_LENGTH");
            return;
        }

        // The nickname and platform id come from Steam only when Steam is enabled and initialized;
        // otherwise the OS user name and "???" are sent.
        string nickname = Environment.UserName;
        string platformString = "???";
        if (!Game.i.disableSteam && SteamManager.Initialized)
        {
            platformString = Steamworks.SteamUser.GetSteamID().ToString();
            nickname = Steamworks.SteamFriends.GetPersonaName();

        }
       
        lastRequestSent = DateTime.Now;
        // This is set before the key check so that Update locks the form. Every path below clears
        // it, except when contentServerClient is null and the call is skipped; then only the
        // timeout check in Update clears it.
        isCommunicating = true;

        if (Disk.LoadKeys())
        {
            // The encrypted bytes are sent as standard Base64, unlike SubmitLogin, which switches
            // to the URL-safe alphabet.
            string ecryptedPassword = Convert.ToBase64String(Encrypter.Encrypt(password));
            Game.network.contentServerClient?.RegisterUser(login, ecryptedPassword, nickname, platformString, (userItem) =>
            {
                // Item1 holds the token on success; otherwise Item2 holds the error text shown to
                // the player.
                if (userItem.Item1 != null)
                {
                    var driver = Game.i.localPlayer;
                    driver.token = userItem.Item1;
                    driver.playerName = login;
                    Disk.WriteLocalDriver();
                    isCommunicating = false;
                    step = ELoginStep.OK;
                    return;
                }

                registerBadText.text = userItem.Item2; 
                isCommunicating = false;
            });
        }
        else
        {
            registerBadText.text = Localization.Get("errors/FILE_MISSING_ERROR");
            isCommunicating = false;
        }
    }

    /// <summary>
    /// Checks the form the same way as SubmitRegistration, then checks the login with the content
    /// server. A match stores the server's nickname and token and moves to OK; no match shows
    /// UNKNOWN_USER.
    /// </summary>
    private void SubmitLogin()
    {
        string login = loginTextMesh.text.ToLower().Replace("\n", "").Trim();
        // As in registration, the password is checked and sent as typed, untrimmed.
        string password = passwordTextMesh.text;
        // Unlike registration, an earlier error message stays on screen until the checks pass.
        if (login.Length < 4 || login.Length > 64)
        {
            registerBadText.text = Localization.Get("errors/WRONG_LOGIN_LENGTH");
            return;
        }
        if (password.Length < 4 || password.Length > 200 || Encoding.UTF8.GetBytes(password).Length > 200)
        {
            registerBadText.text = Localization.Get("errors/WRONG_PASSWORD_LENGTH");
            return;
        }

        lastRequestSent = DateTime.Now;
        isCommunicating = true;
        registerBadText.text = "";

        if (Disk.LoadKeys())
        {
            // '+' and '/' become '-' and '_', which is the URL-safe Base64 alphabet, and the '='
            // padding is kept.
            string ecryptedPassword = Convert.ToBase64String(Encrypter.Encrypt(password)).Replace('+', '-').Replace('/', '_');

            string platformString = "???";
            if (!Game.i.disableSteam && SteamManager.Initialized)
            { 
                platformString = Steamworks.SteamUser.GetSteamID().ToString(); 
            }

            Game.network.contentServerClient?.CheckLoginPassword(login, ecryptedPassword, platformString, (userItem) =>
            {
                isCommunicating = false;
                if (!userItem.HasValue)
                {
                    registerBadText.text = Localization.Get("errors/UNKNOWN_USER");
                } else
                {
                    var driver = Game.i.localPlayer;
                    // The player name comes from the server's nickname, not from the typed login.
                    driver.playerName = userItem.Value.nickname;
                    driver.token = userItem.Value.token;
                    Disk.WriteLocalDriver();
                    step = ELoginStep.OK;
                }

            });
         } else
        {
            registerBadText.text = Localization.Get("errors/FILE_MISSING_ERROR");
            isCommunicating = false;
        }     
    }

    /// <summary>
    /// LOADING_BANK is the first value, so it is the default of step and the screen starts in the
    /// loading state.
    /// </summary>
    enum ELoginStep
    {
        LOADING_BANK, TOKEN_REQUIRED, REGISTRATION, OK
    }
}
