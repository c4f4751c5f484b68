/*
 * Stand-in for the native library Clipboarder.64.220.dll. On Windows that library watches the
 * clipboard and draws the gadget's list; this one only keeps what ClipboarderNet220 hands it:
 * the three script callbacks, the gadget's folder, the "Title" text asked of Localized and the
 * settings. It reports its height (FixedVisibleContents rows of 20 pixels) through NewSize and,
 * when released, writes all it holds back through WriteSetting.
 * Built by gcc as libClipboarder.64.220.so, the file Mono loads for "Clipboarder.64.220.dll".
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>

#define VERSION 220
#define TEXT_CHARS (3 * 1024)
#define ROW_HEIGHT 20
#define SETTINGS 18

typedef void (*NewSizeProc)(int size);
typedef void (*LocalizedProc)(const char *Name, char16_t *Local);
typedef void (*WriteSettingProc)(const char16_t *Var, const char16_t *Val);

static const char *const SettingNames[SETTINGS] = {
    "PrevVersion", "UseHotkeys", "HotKeyModifer1", "HotKey1", "HotKeyModifer2", "HotKey2",
    "MaxContents", "FixedVisibleContents", "UseGlass", "UseAnimation", "UseNumpadHotkey",
    "UseForeground", "UseSave", "UseSound", "SoundFile", "Browser", "MonitoringClipboard",
    "UseHotkeyUnformatted"};

typedef struct {
    NewSizeProc NewSize;
    LocalizedProc Localized;
    WriteSettingProc WriteSetting;
    char16_t *GadgetPath;
    char16_t Title[TEXT_CHARS];
    char16_t *Settings[SETTINGS]; /* as text, in the order of SettingNames */
} Instance;

static char16_t *CopyText(const char16_t *Text)
{
    size_t Length = 0;
    if (Text == NULL) Text = u"";
    while (Text[Length]) Length++;
    char16_t *Copy = malloc((Length + 1) * sizeof *Copy);
    memcpy(Copy, Text, (Length + 1) * sizeof *Copy);
    return Copy;
}

static char16_t *Widen(const char *Text)
{
    size_t Length = strlen(Text);
    char16_t *Wide = malloc((Length + 1) * sizeof *Wide);
    for (size_t i = 0; i <= Length; i++) Wide[i] = (unsigned char)Text[i];
    return Wide;
}

static char16_t *Number(int Value)
{
    char Text[16];
    snprintf(Text, sizeof Text, "%d", Value);
    return Widen(Text);
}

static void Write(Instance *This, const char *Var, const char16_t *Val)
{
    char16_t *WideVar = Widen(Var);
    This->WriteSetting(WideVar, Val);
    free(WideVar);
}

void CheckVersionNative64(int Version)
{
    if (Version != VERSION)
        fprintf(stderr, "Version %d (.NET) differs from %d (native)\n", Version, VERSION);
}

int64_t CreateNative64(NewSizeProc NewSize, LocalizedProc Localized, WriteSettingProc WriteSetting, const char16_t *GadgetPath)
{
    Instance *This = calloc(1, sizeof *This);
    This->NewSize = NewSize;
    This->Localized = Localized;
    This->WriteSetting = WriteSetting;
    This->GadgetPath = CopyText(GadgetPath);
    This->Localized("Title", This->Title);
    return (int64_t)(intptr_t)This;
}

void SetSettingsNative64(int64_t Pointer, int PrevVersion, int UseHotkeys, int HotKeyModifer1, int HotKey1, int HotKeyModifer2, int HotKey2, int MaxContents, int FixedVisibleContents, int UseGlass, int UseAnimation, int UseNumpadHotkey, int UseForeground, const char16_t *UseSave, int UseSound, const char16_t *SoundFile, const char16_t *Browser, int MonitoringClipboard, int UseHotkeyUnformatted)
{
    Instance *This = (Instance *)(intptr_t)Pointer;
    char16_t *Values[SETTINGS] = {
        Number(PrevVersion), Number(!!UseHotkeys), Number(HotKeyModifer1), Number(HotKey1),
        Number(HotKeyModifer2), Number(HotKey2), Number(MaxContents), Number(FixedVisibleContents),
        Number(!!UseGlass), Number(!!UseAnimation), Number(!!UseNumpadHotkey), Number(!!UseForeground),
        CopyText(UseSave), Number(!!UseSound), CopyText(SoundFile), CopyText(Browser),
        Number(!!MonitoringClipboard), Number(!!UseHotkeyUnformatted)};
    for (int i = 0; i < SETTINGS; i++)
    {
        free(This->Settings[i]);
        This->Settings[i] = Values[i];
    }
    This->NewSize(FixedVisibleContents * ROW_HEIGHT);
}

void ReleaseNative64(int64_t Pointer)
{
    Instance *This = (Instance *)(intptr_t)Pointer;
    Write(This, "GadgetPath", This->GadgetPath);
    Write(This, "Title", This->Title);
    for (int i = 0; i < SETTINGS; i++)
    {
        if (This->Settings[i] != NULL) Write(This, SettingNames[i], This->Settings[i]);
        free(This->Settings[i]);
    }
    free(This->GadgetPath);
    free(This);
}
