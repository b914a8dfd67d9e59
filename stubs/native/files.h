/* Temporary-folder helpers shared by the clustalo.dll and dnaml.dll stand-ins. */
#ifndef FILES_H
#define FILES_H

int make_dir(char *dir);
void remove_dir(const char *dir);
int write_file(const char *dir, const char *name, const char *text);
int read_file(const char *dir, const char *name, char *buf, int len);

#endif
