/*
 * Forwards OpenQrCode (its callback and optional RawImage) and CloseQrCode to
 * ReflectionCallTools.MethodCall. Both are async void, so callers can neither await them nor catch
 * their exceptions.
 */
using Cysharp.Threading.Tasks;
using lanralia.areditor.runtime;
using System;
using UnityEngine.UI;

namespace lanralia.pelletor.module
{
    public class QRCodeManger : IQRCodeManger
    {
        public async void OpenQrCode(Action<string> action, RawImage image = null)
        {
            await ReflectionCallTools.MethodCall("OpenQRCode",action, image);
        }

        public async void CloseQrCode()
        {
            await ReflectionCallTools.MethodCall("CloseQRCode");
        }
    }
}
