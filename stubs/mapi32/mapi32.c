/*
 * Stand-in for the Windows Simple MAPI provider (MAPI32.DLL), which Linux lacks.
 * MAPISendMail shows no window: it writes what the compose window would show (recipients by
 * their class, subject, attachments with the bytes read from each, body) to the file named by
 * the environment variable MAPI32_OUT, else to standard output. It returns MAPI_E_FAILURE when it
 * can't open that file, and MAPI_E_ATTACHMENT_NOT_FOUND when it can't read an attachment.
 * Build: gcc -shared -fPIC -o stubs/mapi32/libMAPI32.DLL.so stubs/mapi32/mapi32.c
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define SUCCESS_SUCCESS 0
#define MAPI_E_FAILURE 2
#define MAPI_E_ATTACHMENT_NOT_FOUND 11

typedef struct {
    uint32_t ulReserved;
    uint32_t ulRecipClass;
    char *lpszName;
    char *lpszAddress;
    uint32_t ulEIDSize;
    void *lpEntryID;
} MapiRecipDesc;

typedef struct {
    uint32_t ulReserved;
    uint32_t flFlags;
    uint32_t nPosition;
    char *lpszPathName;
    char *lpszFileName;
    void *lpFileType;
} MapiFileDesc;

typedef struct {
    uint32_t ulReserved;
    char *lpszSubject;
    char *lpszNoteText;
    char *lpszMessageType;
    char *lpszDateReceived;
    char *lpszConversationID;
    uint32_t flFlags;
    MapiRecipDesc *lpOriginator;
    uint32_t nRecipCount;
    MapiRecipDesc *lpRecips;
    uint32_t nFileCount;
    MapiFileDesc *lpFiles;
} MapiMessage;

static const char *recip_class[] = { "Originator", "To", "Cc", "Bcc" };

uint32_t MAPISendMail(uintptr_t lhSession, uintptr_t ulUIParam, MapiMessage *lpMessage,
                      uint32_t flFlags, uint32_t ulReserved)
{
    const char *path = getenv("MAPI32_OUT");
    FILE *out = path ? fopen(path, "w") : stdout;
    if (!out)
        return MAPI_E_FAILURE;
    uint32_t result = SUCCESS_SUCCESS;
    for (uint32_t i = 0; i < lpMessage->nRecipCount; i++) {
        MapiRecipDesc *r = &lpMessage->lpRecips[i];
        fprintf(out, "%s: %s\n", r->ulRecipClass <= 3 ? recip_class[r->ulRecipClass] : "?", r->lpszName);
    }
    fprintf(out, "Subject: %s\n", lpMessage->lpszSubject ? lpMessage->lpszSubject : "");
    for (uint32_t i = 0; i < lpMessage->nFileCount; i++) {
        FILE *f = fopen(lpMessage->lpFiles[i].lpszPathName, "rb");
        if (!f) {
            result = MAPI_E_ATTACHMENT_NOT_FOUND;
            break;
        }
        long bytes = 0;
        while (fgetc(f) != EOF)
            bytes++;
        fclose(f);
        fprintf(out, "Attachment: %s (%ld bytes)\n", lpMessage->lpFiles[i].lpszPathName, bytes);
    }
    if (result == SUCCESS_SUCCESS)
        fprintf(out, "\n%s\n", lpMessage->lpszNoteText ? lpMessage->lpszNoteText : "");
    if (out != stdout)
        fclose(out);
    else
        fflush(out);
    return result;
}
