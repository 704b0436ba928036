# Stand-in for the game project's translation tool, Preparar-Traduccion.bat; stubs/cmd.exe runs
# it with sh in the launcher's folder. It checks the game copy named in game-source.txt, then
# writes the two files of the es-ES package beside the game.
source=$(cat game-source.txt)
if [ -d "$source" ] && [ ! -f "$source/default.xbe" ]; then echo "No hay default.xbe en $source" >&2; exit 1; fi
package=out/build/release/localization/es-ES
mkdir -p "$package/gamedata"
echo "textos en castellano" > "$package/gamedata/english.xbr"
echo "Paquete es-ES generado desde $source" > "$package/english.txt"
echo "Traducción generada en $package"
