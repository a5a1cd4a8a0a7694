/*
 * Produces the JavaScript that sets up window.CurzordroidWindows in the WebView page. Each
 * function either answers from page globals or posts a JSON object with an action field to the
 * host through window.chrome.webview.postMessage.
 */
using Cursormote.Services;

namespace Cursormote.Bridge;

public static class BridgeScriptInjector
{
    /// <summary>
    /// The early return makes a second injection do nothing. Doubled braces are literal braces in
    /// this interpolated verbatim string. The version is read each time the property is evaluated,
    /// and a missing dataJson is sent as '{}'.
    /// </summary>
    public static string BridgeScript =>
        $@"(function() {{
  if (window.CurzordroidWindows) return;
  function post(payload) {{
    try {{
      window.chrome.webview.postMessage(JSON.stringify(payload));
    }} catch (e) {{ console.error('CurzordroidWindows post failed', e); }}
  }}
  window.__curzorKeyboardInset = 0;
  window.CurzordroidWindows = {{
    isNativeBridge: function() {{ return true; }},
    getKeyboardInset: function() {{ return window.__curzorKeyboardInset || 0; }},
    getAppVersion: function() {{ return '{UpdateService.CurrentVersionName}'; }},
    isAutoUpdateEnabled: function() {{ return window.__curzorAutoUpdate !== false; }},
    setAutoUpdateEnabled: function(enabled) {{
      window.__curzorAutoUpdate = !!enabled;
      post({{ action: 'setAutoUpdate', enabled: !!enabled }});
    }},
    checkForUpdate: function() {{ post({{ action: 'checkForUpdate' }}); }},
    downloadUpdate: function() {{ post({{ action: 'downloadUpdate' }}); }},
    installUpdate: function() {{ post({{ action: 'installUpdate' }}); }},
    disconnect: function() {{ post({{ action: 'disconnect' }}); }},
    emitCommand: function(event, dataJson) {{
      post({{ action: 'emitCommand', event: event, dataJson: dataJson || '{{}}' }});
    }}
  }};
}})();";
}
