# Stand-in for the game project's build, build.bat; stubs/cmd.exe runs it with sh in the
# launcher's folder. It checks the game copy named in game-source.txt, then puts the game
# stand-in (stubs/game) where the launcher looks for the game.
source=$(cat game-source.txt)
if [ -d "$source" ] && [ ! -f "$source/default.xbe" ]; then echo "No hay default.xbe en $source" >&2; exit 1; fi
mkdir -p out/build/release
cp "$(dirname "$(command -v cmd.exe)")/game" out/build/release/Azurik.exe && chmod +x out/build/release/Azurik.exe
echo "Juego compilado desde $source en out/build/release"
