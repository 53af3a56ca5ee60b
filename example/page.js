// The page's script: sets the button up, lists the chosen files and uploads them one after another.
var uploader = plugin.Content.uploader;
uploader.SetScopeName('page');
uploader.SetButtonRect(120, 30);
uploader.SetButtonText('Upload files');
uploader.SetMultipleMode(true);

window.page = {
    OnSilverlightVerify: function () {
        uploader.OnVerify(true);
    },
    OnSilverlightSelect: function (result) {
        console.log('select', result);
        for (var i = 0; i < uploader.GetItemCount(); i++) console.log('item', uploader.GetItemInfo(i));
        if (result) this.UploadNext();
    },
    OnSilverlightEvent: function (guid, evt, info1, info2) {
        console.log('event', guid, evt, info1, info2);
        if (evt == 'response') this.UploadNext();
    },
    UploadNext: function () {
        if (uploader.GetItemCount() == 0) return;
        var guid = uploader.GetItemInfo(0).split('|')[0];
        uploader.Upload(guid, 'upload?id=' + guid);
    }
};
