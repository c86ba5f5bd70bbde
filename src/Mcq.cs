using UnityEngine;
using UnityEngine.UI;
using SimpleJSON;
using System.Linq;
using System.IO;
using System;
using System.Collections;
using System.Collections.Generic;
using Qualee;
using System.Globalization;
using BestHTTP;

namespace ELDAREN
{
    public class Mcq : MonoBehaviour
    {
        [Header("Camera")]
        public GameObject CameraWithAnimator;
        public GameObject[] Panels;

        [Header("Error")]
        public GameObject ErrorContainer;
        public GameObject ErrorTitle;
        public GameObject ErrorText;
        public GameObject ErrorButton;

        [Header("Company")]
        public GameObject CompanyPrefab;

        [Header("Quizz Title")]
        public GameObject QuizzTitlePrefab;

        [Header("Quizz Questions")]
        public GameObject QPrefab;
        public GameObject QImagePrefab;
        public GameObject QThemePrefab;
        public GameObject QTitlePrefab;
        public GameObject APanelPrefab;
        public GameObject AImagePrefab;
        public GameObject ATogglePrefab;
        public GameObject AButton;

        private DataController _dataController;
        private Trans _t;
        private Animator _cameraAnimator;
        private JsonQuestion[] _questions;
        private int _currentQuestion;

        public Dictionary<int, JsonAnswerChecked> AnswersChecked = new Dictionary<int, JsonAnswerChecked>();

        private static string DateTimeUtcToIso8601()
        {
            return DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        }

        private static string CleanFr(string s)
        {
            return
                s.Replace(" ?", "\u00A0?")
                 .Replace("ELDAREN Dev", "ELDAREN\u00A0Dev")
                 .Replace(" !", "\u00A0!")
            ;
        }

        void Start()
        {
            _dataController = GameObject.FindObjectOfType<DataController>();
            _t = GameObject.FindObjectOfType<Trans>();

            if (_dataController == null)
            {
                StartCoroutine(LoadSceneAsync("00.Persistent"));
                return;
            }

            _dataController.CbAjaxFatalError = AjaxHandleFatalError;
            _dataController.AjaxLogin(AjaxLoginFinished);

            _cameraAnimator = CameraWithAnimator.GetComponent<Animator>();
            _currentQuestion = 0;
        }

        static IEnumerator LoadSceneAsync(string name)
        {
            AsyncOperation asyncLoad = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(name);
            while (!asyncLoad.isDone)
            {
                yield return null;
            }
        }

        private static void ApplicationQuit()
        {
            #if UNITY_EDITOR
            UnityEditor.EditorApplication.isPlaying = false;
            #else
            Application.Quit();
            #endif
        }

        private void NextPanelCleanup()
        {
            var panel = NextPanel();
            foreach (Transform child in panel.transform)
            {
                Destroy(child.gameObject);
            }
        }

        private int NextPanelIndex()
        {
            return (_cameraAnimator.GetInteger("Face") + 1) % 4;
        }

        private GameObject NextPanel()
        {
            return Panels[NextPanelIndex()];
        }

        private static void DownloadImage(
            string uri, Image image, UnityEngine.Events.UnityAction call
        )
        {
            new HTTPRequest(
                new Uri(uri)
                , (HTTPRequest request, HTTPResponse response) =>
                {
                    // A failed download leaves the image blank, and the flow goes on.
                    if (response != null && response.IsSuccess)
                    {
                        var texture = new Texture2D(0, 0);
                        texture.LoadImage(response.Data);
                        image.overrideSprite = Sprite.Create(
                            texture
                            , new Rect(0.0f, 0.0f, texture.width, texture.height)
                            , new Vector2(0.5f, 0.5f)
                        );
                    }
                    if (call != null)
                    {
                        call();
                    }
                }
            ).Send();
        }

        private void ShowError(string title, string message)
        {
            NextPanelCleanup();

            var container = Instantiate(ErrorContainer, NextPanel().transform);
            var viewport = container
              .GetComponentsInChildren<Transform>()
              .Where((Transform child) => child.gameObject.name == "ViewPort")
              .Select((Transform child) => child.gameObject)
              .FirstOrDefault()
            ;

            if (viewport != null)
            {
                var titleText = Instantiate(ErrorTitle, viewport.transform);
                titleText.GetComponent<Text>().alignment = TextAnchor.MiddleCenter;
                titleText.GetComponent<Text>().text = CleanFr(title);
                var rt = titleText.GetComponent<RectTransform>();
                rt.sizeDelta = new Vector2(rt.sizeDelta.x, 100);

                var text = Instantiate(ErrorText, viewport.transform);
                text.GetComponent<Text>().alignment = TextAnchor.MiddleLeft;
                text.GetComponent<Text>().text = CleanFr(message);
                rt = text.GetComponent<RectTransform>();
                rt.sizeDelta = new Vector2(rt.sizeDelta.x, 1000);

                Canvas.ForceUpdateCanvases();

                var btn = Instantiate(ErrorButton, viewport.transform).GetComponent<Button>();
                btn.onClick.AddListener(ApplicationQuit);

                AnimNextStep();
            }
            else
            {
                ApplicationQuit();
            }
        }

        private void ShowFatalError(string message, bool safetyReasons = false, bool unexpected = false)
        {
            ShowError(
                (unexpected ? "Unexpected error" : "Fatal error")
                , (message + "\n"
                 + (safetyReasons ? "For safety reasons we can't continue." : "We can't continue.") + "\n"
                 + "We're sorry for the inconvenience.\n\n"
                 + "Please contact ELDAREN Development at:\n"
                 + "contact@support.example\n\n"
                 + "Thank you very much for your understanding.")
            );
        }

        private void AjaxHandleFatalError(string message)
        {
            ShowFatalError("We got an unexpected error from the Server. Here's the technical detail : " + message + ".", true, true);
        }

        private void AjaxLoginFinished(JsonLoginAnswer j)
        {
            if (j.token == null)
            {
                ShowFatalError("Server didn't sent good information to go further.");
                return;
            }

            _dataController.Token = j.token;


            if (j.company.name == null && j.company.logo == null)
            {
                ShowFatalError("We have not enough information about the company which did the MCQ.", true);
                return;
            }
            else
            {
                DisplayQuizzTitle(j.quizz.title.label, j.quizz.title.images);
            }
        }

        private void DisplayCurrentQuestion()
        {
            NextPanelCleanup();

            var q = Instantiate(QPrefab, NextPanel().transform);

            var viewport = q
              .GetComponentsInChildren<Transform>()
              .Where((Transform child) => child.gameObject.name == "ViewPort")
              .Select((Transform child) => child.gameObject)
              .FirstOrDefault()
            ;

            if (viewport == null)
            {
                ShowFatalError("We didn't find a place to show a picture.");
                return;
            }

            var question = _questions[_currentQuestion];

            foreach (string img in question.images)
            {
                var qi = Instantiate(QImagePrefab, viewport.transform).GetComponent<Image>();

                DownloadImage(_t.BaseUrl + img, qi, null);
            }

            var theme = Instantiate(QThemePrefab, viewport.transform);
            theme.GetComponent<Text>().text = question.theme;
            var themeRect = theme.GetComponent<RectTransform>();
            themeRect.sizeDelta = new Vector2(themeRect.sizeDelta.x, 100);

            var title = Instantiate(QTitlePrefab, viewport.transform);
            title.GetComponent<Text>().alignment = TextAnchor.MiddleLeft;
            title.GetComponent<Text>().text = CleanFr(question.title);
            var titleRect = title.GetComponent<RectTransform>();
            titleRect.sizeDelta = new Vector2(titleRect.sizeDelta.x, 300);

            var qo = title.GetComponent<Qualee.Question>();
            qo.Id = question.question_id;
            qo.DatetimeDisplayed = DateTimeUtcToIso8601();
                        
            if (question.available_answers.Length == 0)
            {
                ShowFatalError("There is no answer to this question.");
                return;
            }

            Debug.Log("question.available_answers.Length=" + question.available_answers.Length);
            foreach (var a in question.available_answers)
            {
                foreach (string img in a.images)
                {
                    var ai = Instantiate(AImagePrefab, viewport.transform).GetComponent<Image>();

                    DownloadImage(_t.BaseUrl + img, ai, null);
                }

                var tg = Instantiate(ATogglePrefab, viewport.transform);
                var tgToggle = tg.GetComponent<Toggle>();
                var tgA = tg.GetComponent<Qualee.Answer>();
                if (tgA == null)
                {
                    ShowFatalError("No Answer component found.");
                    return;
                }
                tgA.Question = qo;
                tgA.Id = a.answer_id;
                tgToggle.onValueChanged.AddListener((bool isOn) =>
                {
                    var button = viewport
                      .transform
                      .GetComponentInChildren<Button>();

                    button
                      .GetComponentInChildren<Text>().text = "Ok";
                    button
                      .interactable = true;

                    tgA.IsSelected = isOn;
                });
                Debug.Log("CleanFr(a.label)=" + CleanFr(a.label));
                tg.GetComponentInChildren<Text>().text = CleanFr(a.label);
            }

            Canvas.ForceUpdateCanvases();

            var but = Instantiate(AButton, viewport.transform)
              .GetComponent<Button>();
              but
                .GetComponentInChildren<Text>().text = "Make a choice";
              but
                .interactable = false;
              but.onClick.AddListener(() =>
              {
                  foreach (var toggle in viewport.transform.GetComponentsInChildren<Qualee.Answer>())
                  {
                      if (!toggle.IsSelected)
                      {
                          continue;
                      }

                      JsonAnswerChecked jsC;
                      if (!this.AnswersChecked.TryGetValue(toggle.Question.Id, out jsC))
                      {
                          jsC = new JsonAnswerChecked { question_id = toggle.Question.Id, answers_id = new int[] { } };
                          this.AnswersChecked[toggle.Question.Id] = jsC;
                      }
                      jsC.datetime_displayed = toggle.Question.DatetimeDisplayed;
                      jsC.datetime_answered = DateTimeUtcToIso8601();
                      
                      if (jsC.answers_id.Contains(toggle.Id)) continue;

                      Array.Resize(ref jsC.answers_id, jsC.answers_id.Length+1);
                      jsC.answers_id[jsC.answers_id.Length - 1] = toggle.Id;
                  }

                  if (this._currentQuestion + 1 >= _questions.Length)
                  {
                      foreach (var v in AnswersChecked)
                      {
                          Debug.Log("v.Key="+v.Key);
                          foreach (var a_id in v.Value.answers_id)
                          {
                              Debug.Log("  a_id=" + a_id);
                          }
                      }
                  }
                  else
                  {
                      this._currentQuestion++;
                      DisplayCurrentQuestion();
                  }
              });

            AnimNextStep();
        }

        private void AjaxQuestionsFinished(JsonQuestions j)
        {
            _questions = j.questions;

            DisplayCurrentQuestion();
        }

        private void DisplayQuizzTitle(string title, string[] images)
        {
            var q = Instantiate(QuizzTitlePrefab, NextPanel().transform);

            var but = Instantiate(AButton, q.transform)
              .GetComponent<Button>();
            but.onClick.AddListener(() =>
                _dataController.AjaxQuestions(this.AjaxQuestionsFinished)
            );

            if (title != null)
            {
                var qt = Instantiate(QTitlePrefab, q.transform);
                var qtt = qt.GetComponentInChildren<Text>();
                qtt.text = title;
            }

            if (images.Length > 0)
            {
                var qi = Instantiate(QImagePrefab, q.transform).GetComponent<Image>();

                DownloadImage(_t.BaseUrl + images[0], qi, AnimNextStep);
            }
            else
            {
                AnimNextStep();
            }
        }

        public void AnimNextStep()
        {
            _cameraAnimator.SetInteger("Face", NextPanelIndex());
        }
    }
}
