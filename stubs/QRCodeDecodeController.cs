// Stand-in for the camera QR scanner plug-in that QrReader drives: a plain device stand-in with no
// camera. The player hands it, through Read, the text of a code that the camera reads.
using UnityEngine;

public class QRCodeDecodeController : MonoBehaviour
{
    public delegate void QRScanFinished(string str);

    public event QRScanFinished OnQrScanFinished;

    public bool IsWorking { get; private set; }

    public void StartWork()
    {
        IsWorking = true;
    }

    public void StopWork()
    {
        IsWorking = false;
    }

    /// <summary>
    /// Nothing is decoded between reads, so there is nothing to clear.
    /// </summary>
    public void Reset()
    {
    }

    /// <summary>
    /// The camera reads a code: the scan event fires only while the scanner works.
    /// </summary>
    public void Read(string text)
    {
        if (IsWorking && OnQrScanFinished != null)
        {
            OnQrScanFinished(text);
        }
    }
}
