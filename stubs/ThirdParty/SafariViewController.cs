// Stand-in for the SafariViewController iOS plugin: shows a web page inside the app; here the URL goes to Application.OpenURL.
using System;
using UnityEngine;

public class SafariViewController
{
    private static SafariViewController instance;

    public static SafariViewController Instance
    {
        get
        {
            if (instance == null) instance = new SafariViewController();
            return instance;
        }
    }

    public void LaunchUrl(string url, Action onDismissed)
    {
        if (string.IsNullOrEmpty(url)) return;
        Application.OpenURL(url);
        if (onDismissed != null) onDismissed();
    }
}
