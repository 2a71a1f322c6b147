/*
 * Opens QR code handling with a string callback and optional RawImage; closes it.
 */
using lanralia.pelletor.module;
using System;
using UnityEngine.UI;
namespace lanralia.pelletor.module {

    public interface IQRCodeManger {

        void OpenQrCode(Action<string> action, RawImage image = null);

        void CloseQrCode();
    }
}
