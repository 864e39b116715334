// GP desktop script: on /gp/mobile, sizes the page's cursor by window.portalNativeCursorSize (a percent).
(function () {
    if (location.pathname !== '/gp/mobile') return;
    var scale = (Number(window.portalNativeCursorSize) || 75) / 100;
    document.addEventListener('DOMContentLoaded', function () {
        document.documentElement.style.setProperty('--portal-cursor-scale', String(scale));
    });
})();
