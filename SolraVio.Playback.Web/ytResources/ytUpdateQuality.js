/* Format argument: the playback quality asked for. */
if (webpageplayer.getPlaybackQuality() != "{0}") {{
    webpageplayer.setPlaybackQuality("{0}");
}}
