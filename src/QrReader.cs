/*
 * Lets a QR scanner or a typed code choose the quiz, then opens the quiz scene. Start requires a
 * DataController in the scene. It hooks QrScanFinished to the decoder and starts scanning through
 * Play, which resets the decoder first. The decoded text, or the input field's text in FakeScan,
 * is stored on the DataController along with the device's unique identifier before 02.QCM loads,
 * so the next scene reads both from there.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;

using SimpleJSON;
using UnityEngine.SceneManagement;

namespace ELDAREN
{
    public class QrReader : MonoBehaviour
    {
        public QRCodeDecodeController QrController;
        public GameObject ScanLine;
        public InputField InputURL;

        private DataController _dataController;

        private void QrScanFinished(string txt)
        {
            // A null decode result is ignored, and the scanner keeps working.
            if (txt == null) return;
            // Halts the decoder and hides the scan line before the scene switch.
            Stop();
            _dataController.QrCode = txt;
            _dataController.Uuid = SystemInfo.deviceUniqueIdentifier;
            StartCoroutine(LoadSceneAsync("02.QCM"));
        }
        /// <summary>
        /// The load starts at once; the loop then only polls each frame until it completes.
        /// </summary>
        static IEnumerator LoadSceneAsync(string name)
        {
            AsyncOperation asyncLoad = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(name);
            while (!asyncLoad.isDone)
            {
                yield return null;
            }
        }

        public void Reset()
        {
            // Each reference is checked, so the scene still works with either one left unassigned.
            if (QrController != null)
            {
                QrController.Reset();
            }

            if (ScanLine != null)
            {
                ScanLine.SetActive(true);
            }
        }

        private void Play()
        {
            Reset();

            if (QrController != null)
            {
                QrController.StartWork();

            }
        }

        private void Stop()
        {
            if (QrController != null)
            {
                QrController.StopWork();
            }

            if (ScanLine != null)
            {
                ScanLine.SetActive(false);
            }
        }

        public void FakeScan()
        {
            // The field's text is stored as typed, with no check, so an empty field is passed on
            // as well.
            _dataController.QrCode = this.InputURL.text;
            _dataController.Uuid = SystemInfo.deviceUniqueIdentifier;
            StartCoroutine(LoadSceneAsync("02.QCM"));
        }

        void Start()
        {
            _dataController = GameObject.FindObjectOfType<DataController>();
            if (_dataController == null)
            {
                // The exception ends Start here, so the scanner is never started.
                throw new Exception("no data controller");
            }

            // Without a controller the scan handler is never hooked, so only a typed code
            // (FakeScan) can leave the scene.
            if (QrController == null)
            {
                return;
            }

            QrController.OnQrScanFinished += QrScanFinished;

            // Scanning runs until QrScanFinished or FakeScan opens 02.QCM.
            Play();
        }

        private IEnumerator DelayedFakeScan()
        {
            // Waits one second, then does the same as FakeScan.
            yield return new WaitForSeconds(1);


            _dataController.QrCode = this.InputURL.text;
            _dataController.Uuid = SystemInfo.deviceUniqueIdentifier;
            StartCoroutine(LoadSceneAsync("02.QCM"));
        }
    }
}
