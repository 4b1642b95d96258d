// A plain stand-in for terh28.js, the HTML5 editor's client script, which is outside code
// that is not to be had here. It shows the document as plain text in a textarea at the
// canvas's place, so that a page that hosts the WebTeh control can edit and save it.
function TerInit(id) {
    var canvas = document.getElementById(id);
    var text = canvas.getAttribute("data-data") || "";
    var area = document.createElement("textarea");
    // the control's transfer encoding of line ends
    area.value = text.replace(/\\sscrlf /g, "\r\n").replace(/\\sslf /g, "\n");
    area.readOnly = canvas.getAttribute("data-read-only-mode") === "true";
    area.style.cssText = canvas.style.cssText;
    area.style.width = canvas.width + "px";
    area.style.height = canvas.height + "px";
    canvas.parentNode.replaceChild(area, canvas);
    var original = area.value;
    return {
        TerIsModified: function () { return area.value !== original; },
        GetData: function () { return area.value; }
    };
}
