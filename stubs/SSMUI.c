/* Stand-in for SSMUI.dll's GetPreferredUILanguagesListW, which Mono on Linux does not have.
 * It writes the languages of the LANGUAGE variable into the caller's UTF-16 buffer in the form
 * "ja-JP:en-US:", at most MAX_LANGS characters, and returns how many it wrote; 0 when LANGUAGE
 * is unset or empty. */
#include <stdint.h>
#include <stdlib.h>

#define MAX_LANGS 2048

unsigned int GetPreferredUILanguagesListW(unsigned int dwFlags, uint16_t *pwszLanguagesBuffer)
{
	const char *languages = getenv("LANGUAGE");
	unsigned int n = 0;

	if (languages == NULL || *languages == '\0')
		return 0;
	for (; *languages != '\0' && n < MAX_LANGS - 1; languages++)
		pwszLanguagesBuffer[n++] = (*languages == '_') ? '-' : (unsigned char)*languages;
	pwszLanguagesBuffer[n++] = ':';
	return n;
}
