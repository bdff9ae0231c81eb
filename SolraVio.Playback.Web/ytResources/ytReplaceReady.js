
/* Called by the page's player once it is ready: keeps it as webpageplayer and tells the host. */
function onYouTubePlayerReady(playerId) {
    webpageplayer = document.getElementById(playerId) || document.getElementById("movie_player");
    if (!webpageplayer) {
        callback.authRequered();
        return;
    }
    callback.playerReady();
}
