/* Format arguments: the player width, its height and the delay in ms before it is reported ready. */
try {{
    webpageplayer.width = {0};
    webpageplayer.height = {1};
    webpageplayer.addEventListener("onStateChange", "callback.playerChangeState");
    webpageplayer.addEventListener("onError", "callback.playerError");
    setTimeout(function () {{ callback.playerReady(); }}, {2});
}} catch (e) {{
    callback.playerError(-1);
}}
