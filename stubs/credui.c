/*
 * Stand-in for Windows' credui.dll (the Windows credential dialog), for running
 * CredentialManager under Mono on Linux. Not the real dialog: the user's answer
 * comes from the environment variables CREDUI_USERNAME and CREDUI_PASSWORD.
 * Build: gcc -shared -fPIC -o libcredui.so credui.c
 */
#include <stdlib.h>
#include <string.h>

#define NO_ERROR 0
#define ERROR_CANCELLED 1223

static void copy_answer(char *buffer, unsigned int maxChars, const char *answer)
{
    if (NULL == buffer || 0 == maxChars)
    {
        return;
    }
    strncpy(buffer, answer, maxChars - 1);
    buffer[maxChars - 1] = '\0';
}

int CredUIPromptForCredentials(void *credUI, const char *targetName, void *reserved, unsigned int authError,
                               char *userName, unsigned int userNameMaxChars,
                               char *password, unsigned int passwordMaxChars,
                               int *save, int flags)
{
    const char *user = getenv("CREDUI_USERNAME");
    const char *pass = getenv("CREDUI_PASSWORD");
    if (NULL == user || NULL == pass)
    {
        return ERROR_CANCELLED;
    }
    copy_answer(userName, userNameMaxChars, user);
    copy_answer(password, passwordMaxChars, pass);
    return NO_ERROR;
}

int CredUIConfirmCredentials(const char *targetName, int confirm)
{
    return NO_ERROR;
}
