/* Stand-in for winmm.dll's PlaySound (the Windows sound device), built as libwinmm.so beside
   QuaveRo.exe so that Mono finds it. It plays nothing: it answers whether the named file could
   be opened for reading. */
#include <stdio.h>

int PlaySound(const char *pszSound, void *hMod, int fdwSound)
{
	FILE *f;
	if (pszSound == NULL || (f = fopen(pszSound, "rb")) == NULL)
		return 0;
	fclose(f);
	return 1;
}
